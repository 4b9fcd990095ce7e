/*
 * Builds query text for the configuration database and runs the offline-to-online step that turns
 * a process model into a variable list. GetModelScheduleDef compares caller-held timestamps with
 * the stored change timestamps and reads back only the Models columns that changed. CxsOffToOn can
 * copy model files, then opens the model through the static ConfigUtils state, updates the Models
 * rows through the two UpdateModelsTableDuringOff2On overloads and
 * UpdatePathToAIBlockCfgXMLInModelsTable, checks dangling variables, and closes the case. Each
 * database call holds m_cnCfgDBSQLLockObject, and each method returns an empty string on success
 * or an error text ending in a "Routine=" line.
 */
using AOLLocalization;
using AOLUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace AOLConfigDLL
{
    /// <summary>
    /// Class ConfigDLLAppContent.
    /// </summary>
    /// <seealso cref="AOLUtils.ClientAppContent" />
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// The get model schedule definition
        /// </summary>
        /// <param name="sPw">The s pw.</param>
        /// <param name="HasOrder">if set to <c>true</c> [has order].</param>
        /// <param name="arrTimeStamp">The arr time stamp.</param>
        /// <param name="iOrder">The i order.</param>
        /// <param name="rsModelSchedules">The rs model schedules.</param>
        /// <returns>System.String.</returns>
        public static string GetModelScheduleDef(string sPw, bool HasOrder, ref double[] arrTimeStamp, Int16 iOrder, out DataTable rsModelSchedules)
        {
            /*
             * Update the cached info only if the database is changed, i.e., compare the saved time stamp and the current time stamp.
             */

            string sErrorDescription = string.Empty;

            // Slot 0 follows Model_Added, slot 1 follows Model_Deleted, and slots 2 to 14 each
            // follow one column pair in the SELECT below, so arrTimeStamp must have at least 15
            // elements or the first index past its end throws and lands in the catch.
            const int NUM_OF_FIELDS = 15;

            // A true slot means the caller's copy of that data is older than the database; the
            // array starts all false, so an unchanged slot adds no columns.
            bool[] arrSaveChange = new bool[NUM_OF_FIELDS];

            // Set before the try so that every exit, including the unknown-sort-order exit, leaves
            // the out parameter defined; it is null unless the query succeeds.
            rsModelSchedules = null;

            try
            {
                // Timestamps are OLE Automation dates held as doubles, so a plain less-than means
                // the stored change is newer than the caller's last read. For example, a cached
                // 45000.25 against a stored 45000.5 sets the flag.
                if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Added")))
                {
                    arrSaveChange[0] = true;
                }

                // A deletion only flags slot 1; it adds no column to the query but still gets its
                // timestamp refreshed after a successful read.
                if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Deleted")))
                {
                    arrSaveChange[1] = true;
                }

                // When a model has been added, every column group is re-read whatever its own
                // timestamp says, so the per-column checks in the else branch are skipped.
                if (arrSaveChange[0])
                {
                    for (int i = 2; i < NUM_OF_FIELDS; i++)
                    {
                        arrSaveChange[i] = true;
                    }
                }
                else
                {
                    // Each check below pairs one array slot with one named timestamp; a slot's
                    // position must match the column pair appended for it further down.
                    if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ModelName")))
                    {
                        arrSaveChange[2] = true;
                    }

                    if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("MODELS_PRERUNCONDITION")))
                    {
                        arrSaveChange[3] = true;
                    }

                    if (arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_NUMCONSECUTIVESUCCRUNS")))
                    {
                        arrSaveChange[4] = true;
                    }

                    if (arrTimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_DATEOFLASTSUCCESSFULRUN")))
                    {
                        arrSaveChange[5] = true;
                    }

                    if (arrTimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_TIMEOFLASTSUCCESSFULRUN")))
                    {
                        arrSaveChange[6] = true;
                    }

                    if (arrTimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_TAGTORESETAFTERSUCCRUN")))
                    {
                        arrSaveChange[7] = true;
                    }

                    if (arrTimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_MODELRUNSTATUS")))
                    {
                        arrSaveChange[8] = true;
                    }

                    if (arrTimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_POSTRUNWAIT")))
                    {
                        arrSaveChange[9] = true;
                    }

                    if (arrTimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_POSTRUNWAITUNITS")))
                    {
                        arrSaveChange[10] = true;
                    }

                    if (arrTimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_RUNORDER")))
                    {
                        arrSaveChange[11] = true;
                    }

                    if (arrTimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_SAVEMODELAFTERSUCCRUN")))
                    {
                        arrSaveChange[12] = true;
                    }

                    if (arrTimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("MODELS_APRUNTYPE")))
                    {
                        arrSaveChange[13] = true;
                    }

                    if (arrTimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("MODELS_RUNMODELINRTOMODE")))
                    {
                        arrSaveChange[14] = true;
                    }
                }

                string sSQLCmd;

                // MID is always selected, so when nothing changed the query still returns the row
                // identities and order, for example "SELECT MID FROM Models ORDER BY RUNORDER".
                sSQLCmd = "SELECT MID";

                // Each flagged slot adds a value column and its UserEntered partner. With only
                // slot 3 set the list becomes "SELECT MID, PRERUNCONDITION,
                // PRERUNCONDITIONUserEntered".
                if (arrSaveChange[2]) sSQLCmd += ", ModelName, ModelNameUserEntered";

                if (arrSaveChange[3]) sSQLCmd += ", PRERUNCONDITION, PRERUNCONDITIONUserEntered";

                if (arrSaveChange[4]) sSQLCmd += ", NUMCONSECUTIVESUCCRUNS, NUMCONSECUTIVESUCCRUNSUserEntered";

                if (arrSaveChange[5]) sSQLCmd += ", DATEOFLASTSUCCESSFULRUN, DATEOFLASTSUCCESSFULRUNUserEntered";

                if (arrSaveChange[6]) sSQLCmd += ", TIMEOFLASTSUCCESSFULRUN, TIMEOFLASTSUCCESSFULRUNUserEntered";

                if (arrSaveChange[7]) sSQLCmd += ", TAGTORESETAFTERSUCCRUN, TAGTORESETAFTERSUCCRUNUserEntered";

                if (arrSaveChange[8]) sSQLCmd += ", MODELRUNSTATUS, MODELRUNSTATUSUserEntered";

                if (arrSaveChange[9]) sSQLCmd += ", POSTRUNWAIT,POSTRUNWAITUserEntered";

                if (arrSaveChange[10]) sSQLCmd += ", POSTRUNWAITUNITS, POSTRUNWAITUNITSUserEntered";

                if (arrSaveChange[11]) sSQLCmd += ", RUNORDER, RUNORDERUserEntered";

                if (arrSaveChange[12]) sSQLCmd += ", SAVEMODELAFTERSUCCRUN, SAVEMODELAFTERSUCCRUNUserEntered";

                if (arrSaveChange[13]) sSQLCmd += ", APRUNTYPE, APRUNTYPEUserEntered";

                if (arrSaveChange[14]) sSQLCmd += ", RUNMODELINRTOMODE, RUNMODELINRTOMODEUserEntered";

                string sSQLCMDWhereClause;

                sSQLCMDWhereClause = string.Empty;

                // iOrder is matched against the order index that AOLSystemHelper reports for each
                // Models column in turn; the first match picks the ORDER BY column, and the chain
                // must list the same columns as the SELECT flags.
                if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "ModelName"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY ModelName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "PRERUNCONDITION"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY PRERUNCONDITION";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "NUMCONSECUTIVESUCCRUNS"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY NUMCONSECUTIVESUCCRUNS";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "DATEOFLASTSUCCESSFULRUN"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY DATEOFLASTSUCCESSFULRUN";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "TIMEOFLASTSUCCESSFULRUN"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY TIMEOFLASTSUCCESSFULRUN";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "TAGTORESETAFTERSUCCRUN"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY TAGTORESETAFTERSUCCRUN";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "MODELRUNSTATUS"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY MODELRUNSTATUS";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "POSTRUNWAIT"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY POSTRUNWAIT";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "POSTRUNWAITUNITS"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY POSTRUNWAITUNITS";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "RUNORDER"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY RUNORDER";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "SAVEMODELAFTERSUCCRUN"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY SAVEMODELAFTERSUCCRUN";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "APRUNTYPE"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY APRUNTYPE";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Models", "RUNMODELINRTOMODE"))
                {
                    sSQLCMDWhereClause = " FROM Models ORDER BY RUNMODELINRTOMODE";
                }
                else
                {
                    // An unrecognised order index ends the call before any query runs, so
                    // rsModelSchedules stays null and no timestamp in arrTimeStamp is changed.
                    sErrorDescription = AOLLocalization.Properties.Resources.UnknownSortingOrder;

                    goto CleanUpAndExit;
                }

                // The FROM clause lives in the order text, so the statement is complete only after
                // this append.
                sSQLCmd += sSQLCMDWhereClause;

                double dblStartTime;

                // The start time is taken before the query, so a change stamped while the query
                // runs will compare newer on the next call and be read again.
                dblStartTime = DateTime.Now.ToOADate();

                // The lock serialises use of the shared configuration connection returned by
                // GetCfgDBCn across threads; it is held only for this one call.
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErrorDescription = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQLCmd, out rsModelSchedules);
                }

                // On a failed read the timestamps are left as they were, so the same columns are
                // requested again on the next call.
                if (sErrorDescription.Length > 0)
                {
                    goto CleanUpAndExit;
                }

                // Only flagged slots move forward. Untouched slots keep their old values, so a
                // column that was not read is not marked as current.
                for (int i = 0; i < NUM_OF_FIELDS; i++)
                {
                    if (arrSaveChange[i])
                    {
                        arrTimeStamp[i] = dblStartTime;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions become the same string form as returned errors, with the stack trace
                // appended, and fall through to the shared exit below.
                sErrorDescription = ex.Message + "\r\n" + ex.StackTrace;
            }

            CleanUpAndExit:

            if (sErrorDescription.Length > 0)
            {
                // On any error a partly filled table is cleared, disposed and nulled, so the
                // caller never gets both an error text and rows.
                if (rsModelSchedules != null)
                {
                    rsModelSchedules.Clear();

                    rsModelSchedules.Dispose();

                    rsModelSchedules = null;
                }

                // The method name from reflection is appended so the caller can see which routine
                // produced the error.
                sErrorDescription += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErrorDescription;
        }

        /// <summary>
        /// Copies the model files from the offline to the online folder and generates the variable list of the model.
        /// </summary>
        /// <param name="xTheConfig">The configuration.</param>
        /// <param name="sClientFolderName">Name of the client folder.</param>
        /// <param name="bDoCopy">if set to <c>true</c> [b do copy].</param>
        /// <param name="sNames">The names.</param>
        /// <param name="sTypes">The types.</param>
        /// <param name="bGenVarList">if set to <c>true</c> [b gen var list].</param>
        /// <param name="iModelType">Type of the i model.</param>
        /// <param name="sModelName">Name of the s model.</param>
        /// <param name="iMID">The i mid.</param>
        /// <param name="sOffDir">The s off dir.</param>
        /// <param name="sOnDir">The s on dir.</param>
        /// <param name="bRunModelInRTOMode">if set to <c>true</c> [b run model in RTO mode].</param>
        /// <param name="iAPRunType">Type of the i ap run.</param>
        /// <param name="iMaxNumberOfNodesPerBatch">The i maximum number of nodes per batch.</param>
        /// <param name="iWaitTime">The i wait time.</param>
        /// <param name="bHasHEOSubflowsheetFromUserInput">if set to <c>true</c> [b has HEO subflowsheet from user input].</param>
        /// <param name="nSecondsToWaitAfterOpen">The n seconds to wait after open.</param>
        /// <param name="xCallBackAgent">The x call back agent.</param>
        /// <param name="lstPathToAIBlock">List of i paths to AI block.</param>
        /// <param name="lstAIBlockCfgXML">List of xmls.</param>
        /// <returns>System.String.</returns>
        public static string CxsOffToOn(IAOLConfig xTheConfig, string sClientFolderName, bool bDoCopy, string sNames, string sTypes, bool bGenVarList, short iModelType, string sModelName, int iMID, string sOffDir, string sOnDir,
            bool bRunModelInRTOMode, short iAPRunType, int iMaxNumberOfNodesPerBatch, int iWaitTime, bool bHasHEOSubflowsheetFromUserInput, int nSecondsToWaitAfterOpen,
            ref ICallBackAgent xCallBackAgent, out List<string> lstPathToAIBlock, out List<string> lstAIBlockCfgXML) // The caller wants to deal with teh actual ai block pathes
        {
            /*
             * IMPORTANT:  AI block update will NOT be done during off2on
             */

            string sErrorDescription = "";

            // Holds the text from CleanUpAfterVariableListGeneration; it is reported only when no
            // earlier step failed.
            string sReturn = "";

            // Set only for the Hysys, HysysHeatExchanger, Extrusion, HPOFIBC and GprOMSFIBC types,
            // from the solver run mode of the open case; it stays false for all other types.
            bool bIsDynamicCase = false;

            // Reused for several outputs: the object list from the HYSYS collection, then the
            // messages from both dangling-variable checks.
            string sClientsInfo = "";

            bool bHasRefSYSReactorForCalibration = false;

            // Starts true and is cleared only once the type branch for HPOBASIC, GprOMSBasic and
            // ROMeo runs. A failure before that point therefore makes the shared exit close, not
            // kill, a case of those types.
            bool bIsCxsFile = true;

            string sMessageForModelsTable = "";

            // Both out lists are created first, so the caller gets empty lists rather than null on
            // every early exit.
            lstPathToAIBlock = new List<string>();

            lstAIBlockCfgXML = new List<string>();

            try
            {
                ModelTypeEnum ModelType = (ModelTypeEnum)iModelType;

                // Copying is skipped when bDoCopy is false or sNames is empty; a copy failure ends
                // the call before any model is opened.
                if (bDoCopy && sNames.Length > 0)
                {
                    if (xCallBackAgent != null)
                    {
                        xCallBackAgent.SendMessage(AOLLocalization.Properties.Resources.CopyingFilesToOnlineDirectory);
                    }

                    sErrorDescription = FileFolderUtils.CopyFilesFoldersFromOfflineToOnline(sModelName, sOffDir, sOnDir, sNames, sTypes);

                    if (sErrorDescription.Length > 0)
                    {
                        goto CleanUpAndExit;
                    }

                    if (xCallBackAgent != null)
                    {
                        xCallBackAgent.SendMessage(AOLLocalization.Properties.Resources.FilesCopiedToOnlineDirectory);
                    }
                }

                // With bGenVarList false the call returns after the copy, but the exit block still
                // runs the success finalisation and the variable-list clean-up.
                if (!bGenVarList)
                {
                    goto CleanUpAndExit;
                }

                // Include flags are set before the model is opened, and a failure here stops the
                // run before ConfigUtils is initialised.
                sErrorDescription = SetIncludeFlags(sModelName, (ModelTypeEnum)iModelType);

                if (sErrorDescription.Length > 0)
                {
                    goto CleanUpAndExit;
                }

                // Prepares the static ConfigUtils state for this run; the later calls to
                // ConfigUtils read the model type and case it holds.
                sErrorDescription = ConfigUtils.InitializationForOff2On(iModelType, sOffDir, sOnDir, iMaxNumberOfNodesPerBatch, ref xCallBackAgent);

                if (sErrorDescription != "")
                {
                    goto CleanUpAndExit;
                }

                ConfigUtils.SendOff2OnMessage(string.Format(AOLLocalization.Properties.Resources.OpeningModelThisMayTakeAFewMinutes, sModelName));

                // After this call the model type and the open case are read from
                // ConfigUtils.m_ModelType and ConfigUtils.m_CxsCase, not from the parameters.
                sErrorDescription = ConfigUtils.OpenModelFile(sOffDir, iModelType, bHasHEOSubflowsheetFromUserInput, sModelName, nSecondsToWaitAfterOpen);

                if (sErrorDescription.Length > 0)
                {
                    goto CleanUpAndExit;
                }

                // The extra wait applies only to the two HYSYS types and is done as one-second
                // sleeps, so iWaitTime = 30 blocks this thread for about 30 seconds.
                if (ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger)
                {
                    if (iWaitTime > 0)
                    {
                        ConfigUtils.SendOff2OnMessage(string.Format(AOLLocalization.Properties.Resources.WaitingSecondsAfterModelOpen, iWaitTime));

                        for (int i = 0; i < iWaitTime; i++)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }

                // Every later step needs the open case, so a null case ends the run with an error
                // instead of failing inside a late-bound call.
                if (ConfigUtils.m_CxsCase == null)
                {
                    sErrorDescription = AOLLocalization.Properties.Resources.ApplicationObjectIsNothing;

                    goto CleanUpAndExit;
                }

                if (ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger ||
                    ConfigUtils.m_ModelType == ModelTypeEnum.Extrusion || ConfigUtils.m_ModelType == ModelTypeEnum.HPOFIBC || ConfigUtils.m_ModelType == ModelTypeEnum.GprOMSFIBC)
                {
                    // The case is used through dynamic binding, so a missing Solver or RunMode
                    // member throws at run time and is caught below. The comparison ignores case,
                    // so "dynamic" and "DYNAMIC" both count.
                    bIsDynamicCase = ((dynamic)ConfigUtils.m_CxsCase).Solver.RunMode.Equals("Dynamic", StringComparison.InvariantCultureIgnoreCase);

                    if (ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger)
                    {
                        // Only the HYSYS types collect objects and the reference reactor flag; for
                        // Extrusion and the FIBC types sClientsInfo stays empty and the flag stays
                        // false when the Models row is updated.
                        sErrorDescription = HYSYSModelUtils.CollectHYSYSObjectsForStandAlone(
                            ConfigUtils.m_CxsCase, out sClientsInfo, out bHasRefSYSReactorForCalibration);

                        if (sErrorDescription != "")
                        {
                            goto CleanUpAndExit;
                        }
                    }

                    // Calls the five-argument overload, which writes IsDynamicCase and, for HYSYS,
                    // ObjectToRun and ObjectList.
                    sErrorDescription = UpdateModelsTableDuringOff2On(sModelName, ConfigUtils.m_ModelType, sClientsInfo, bIsDynamicCase, bHasRefSYSReactorForCalibration);

                    if (sErrorDescription != "")
                    {
                        goto CleanUpAndExit;
                    }
                }
                else if (ConfigUtils.m_ModelType == ModelTypeEnum.HPOBASIC || ConfigUtils.m_ModelType == ModelTypeEnum.GprOMSBasic || ConfigUtils.m_ModelType == ModelTypeEnum.ROMeo)
                {
                    // Marks the HPOBASIC, GprOMSBasic and ROMeo types so the shutdown below kills
                    // their case instead of closing it.
                    bIsCxsFile = false;
                }

                // Builds the variable list from the open case; iWaitTime is passed on here for
                // every model type, not just HYSYS.
                sErrorDescription = ConfigUtils.GenerateVariableList(xTheConfig, iModelType, sModelName, sOnDir, iWaitTime);

                if (sErrorDescription != "")
                {
                    goto CleanUpAndExit;
                }

                // In the middle I updated some info in CO_Config.mdb. I need to reload the information.

                // For HYSYS, we just need to reload the includeflag and savevaluestatusflag.

                if (ConfigUtils.m_lstPathToAIBlock.Count > 0) // UseAIonline
                {
                    // Runs only when variable-list generation recorded AI block paths. Otherwise
                    // lstPathToAIBlock stays empty and the Models row gets an empty
                    // PathToAIBlockCfgXML.
                    sErrorDescription = ConfigUtils.TrimPathToAIBlock(ModelType, out lstPathToAIBlock, out lstAIBlockCfgXML);

                    if (sErrorDescription != "")
                    {
                        goto CleanUpAndExit;
                    }
                }

                // The path list, not the XML list, is written to the PathToAIBlockCfgXML column,
                // and it is written even when empty so that stale paths from an earlier run are
                // cleared.
                sErrorDescription = UpdatePathToAIBlockCfgXMLInModelsTable(sModelName, ConfigUtils.m_ModelType, lstPathToAIBlock);

                if (sErrorDescription != "")
                {
                    goto CleanUpAndExit;
                }

                // The Boolean argument is true for the Hysys, HysysHeatExchanger, HPOBASIC,
                // GprOMSBasic and ROMeo types and false for the rest.
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErrorDescription = SQLDBUtils.ChkDanglingVarForAModel(AppContentBase.ProjectName, GetCfgDBCn(), m_PwOnServer, sClientFolderName, true, iMID,
                    ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger ||
                    ConfigUtils.m_ModelType == ModelTypeEnum.HPOBASIC || ConfigUtils.m_ModelType == ModelTypeEnum.GprOMSBasic || ConfigUtils.m_ModelType == ModelTypeEnum.ROMeo, out sClientsInfo);
                }

                if (sErrorDescription != "")
                {
                    goto CleanUpAndExit;
                }

                // Check messages go back through the callback only after the check itself
                // succeeded; an error skips the message.
                if (sClientsInfo != "")
                {
                    CallBackAgent.SendMessageBack(xCallBackAgent, sClientsInfo);
                }

                // The model-independent check runs next, and its sClientsInfo replaces the text
                // from the previous check.
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErrorDescription = SQLDBUtils.ChkDanglingVarRef(GetCfgDBCn(), sClientFolderName, false, out sClientsInfo);
                }

                // This message is sent before the error test, unlike the one above, so the caller
                // sees the dangling-reference report even when the check also returned an error.
                if (sClientsInfo != "")
                {
                    CallBackAgent.SendMessageBack(xCallBackAgent, sClientsInfo);
                }

                if (sErrorDescription != "")
                {
                    goto CleanUpAndExit;
                }

                // Kill-versus-close rule, repeated in the exit block: Gproms, the HYSYS pair,
                // Extrusion, HPOFIBC, GprOMSFIBC and the non-cxs basic types are killed (HYSYS
                // through CxsUtils), and every other type is closed.
                if (ConfigUtils.m_ModelType == ModelTypeEnum.Gproms || ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger ||
                    ConfigUtils.m_ModelType == ModelTypeEnum.Extrusion || ConfigUtils.m_ModelType == ModelTypeEnum.HPOFIBC || ConfigUtils.m_ModelType == ModelTypeEnum.GprOMSFIBC ||
                    (!bIsCxsFile && (ConfigUtils.m_ModelType == ModelTypeEnum.HPOBASIC || ConfigUtils.m_ModelType == ModelTypeEnum.GprOMSBasic || ConfigUtils.m_ModelType == ModelTypeEnum.ROMeo)))
                {
                    if (ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger)
                    {
                        CxsUtils.CloseAndThenKillHYSYSCase();
                    }
                    else
                    {
                        ((dynamic)ConfigUtils.m_CxsCase).KillCase();
                    }
                }
                else
                {
                    ((dynamic)ConfigUtils.m_CxsCase).CloseCase();
                }

                // Clearing the reference after shutdown stops the exit block from closing or
                // killing the same case a second time.
                ConfigUtils.m_CxsCase = null;

                // A failure to send the final progress message is ignored so it cannot turn a
                // finished run into an error.
                try
                {
                    ConfigUtils.SendOff2OnMessage(AOLLocalization.Properties.Resources.ModelVariableListGenerated);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including late-bound calls on the case, end up here
                // and take the same exit path as returned errors.
                sErrorDescription = ex.Message + "\r\n" + ex.StackTrace;
            }

            CleanUpAndExit:

            if (ConfigUtils.m_CxsCase != null)
            {
                // Reached on every path. A case still open after an error or early exit is shut
                // down with the same kill-versus-close rule as the normal path.
                if (ConfigUtils.m_ModelType == ModelTypeEnum.Gproms || ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger ||
                    ConfigUtils.m_ModelType == ModelTypeEnum.Extrusion || ConfigUtils.m_ModelType == ModelTypeEnum.HPOFIBC || ConfigUtils.m_ModelType == ModelTypeEnum.GprOMSFIBC ||
                    (!bIsCxsFile && (ConfigUtils.m_ModelType == ModelTypeEnum.HPOBASIC || ConfigUtils.m_ModelType == ModelTypeEnum.GprOMSBasic || ConfigUtils.m_ModelType == ModelTypeEnum.ROMeo)))
                {
                    if (ConfigUtils.m_ModelType == ModelTypeEnum.Hysys || ConfigUtils.m_ModelType == ModelTypeEnum.HysysHeatExchanger)
                    {
                        CxsUtils.CloseAndThenKillHYSYSCase();
                    }
                    else
                    {
                        ((dynamic)ConfigUtils.m_CxsCase).KillCase();
                    }
                }
                else
                {
                    ((dynamic)ConfigUtils.m_CxsCase).CloseCase();
                }

                ConfigUtils.m_CxsCase = null;
            }

            // Always reset, so a failed run does not leave ConfigUtils marked as busy.
            ConfigUtils.m_CxsInUse = false;

            // The outcome picks the finalisation: on success its returned text becomes the result,
            // while on error FinalizeVarListDBOnError runs and its return value is not used.
            if (sErrorDescription.Length == 0)
            {
                sErrorDescription = ConfigUtils.FinalizeVarListDBOnSuccess();
            }
            else
            {
                ConfigUtils.FinalizeVarListDBOnError();
            }

            // Clean-up runs whatever the outcome, after finalisation.
            sReturn = ConfigUtils.CleanUpAfterVariableListGeneration();

            // An earlier error takes priority; the clean-up text is reported, with the routine
            // suffix, only when everything before it succeeded.
            if (sErrorDescription.Length > 0)
            {
                sErrorDescription += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            else if (sReturn != "")
            {
                sErrorDescription = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErrorDescription;
        }

        /// <summary>
        /// Updates the Models table since HPOA Step 6, as well as TopHEOSubflowsheetList and HEOVarPrefixList .
        /// </summary>
        /// <param name="sModelName">Name of the model.</param>
        /// <param name="iModelType">Type of the i model.</param>
        /// <param name="sObjectList">Objects to reconcile of the model.</param>
        /// <param name="bIsDynamicCase">if set to <c>true</c> [b is dynamic case].</param>
        /// <param name="bHasRefSYSReactorForCalibration">if set to <c>true</c> [b has reference system reactor for calibration].</param>
        /// <param name="iNumberOfTopHEOSubflowsheets">Number of i top heo subflowsheets.</param>
        /// <param name="lstTopHEOSubflowsheet">The l string top heo subflowsheet.</param>
        /// <param name="lstHEOVarPrefix">The l string heo variable prefix.</param>
        /// <param name="lstPreviousXID">The l int previous xid.</param>
        /// <returns>System.String.</returns>
        public static string UpdateModelsTableDuringOff2On(string sModelName, ModelTypeEnum iModelType, string sObjectList, bool bIsDynamicCase, bool bHasRefSYSReactorForCalibration,
            ref int iNumberOfTopHEOSubflowsheets, ref List<string> lstTopHEOSubflowsheet, ref List<string> lstHEOVarPrefix, ref List<int> lstPreviousXID)
        {
            // Runs the five-argument overload, then hands the caller copies of the HEO lists it
            // built in the static AOLCxsNode fields.
            string sRetVal = "";

            try
            {
                sRetVal = UpdateModelsTableDuringOff2On(sModelName, iModelType, sObjectList, bIsDynamicCase, bHasRefSYSReactorForCalibration);

                if (sRetVal != "")
                {
                    goto CleanUpAndExit;
                }

                // Non-HYSYS types leave all four ref arguments untouched. The three lists must be
                // non-null because they are cleared and refilled in place.
                if (iModelType == ModelTypeEnum.Hysys || iModelType == ModelTypeEnum.HysysHeatExchanger)
                {
                    // The count is copied before the lists; it was set from the top-subflowsheet
                    // list in the other overload.
                    iNumberOfTopHEOSubflowsheets = AOLCxsNode.NumberOfTopHEOSubflowsheets; // Cached values

                    // Each caller list is cleared and refilled with AddRange, so the caller gets
                    // its own entries rather than a reference to the static lists.
                    lstTopHEOSubflowsheet.Clear();

                    lstTopHEOSubflowsheet.AddRange(AOLCxsNode.m_lstTopHEOSubflowsheet);

                    lstHEOVarPrefix.Clear();

                    lstHEOVarPrefix.AddRange(AOLCxsNode.m_lstHEOVarPrefix);

                    lstPreviousXID.Clear();

                    lstPreviousXID.AddRange(AOLCxsNode.m_lstPreviousXID);
                }
            }
            catch (Exception ex)
            {
                sRetVal = ex.Message + "\r\n" + ex.StackTrace;
            }

            CleanUpAndExit:

            if (sRetVal != "")
            {
                sRetVal += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sRetVal;
        }

        /// <summary>
        /// Updates the Models table during Use AO Step 6.
        /// </summary>
        /// <param name="sModelName">Name of the model.</param>
        /// <param name="iModelType">Type of the i model.</param>
        /// <param name="sObjectList">Objects to reconcile of the model.</param>
        /// <param name="bIsDynamicCase">if set to <c>true</c> [b is dynamic case].</param>
        /// <param name="bHasRefSYSReactorForCalibration">if set to <c>true</c> [b has reference system reactor for calibration].</param>
        /// <returns>System.String.</returns>
        public static string UpdateModelsTableDuringOff2On(string sModelName, ModelTypeEnum iModelType, string sObjectList, bool bIsDynamicCase, bool bHasRefSYSReactorForCalibration)
        {
            // Does nothing for model types other than Hysys, HysysHeatExchanger, Extrusion,
            // HPOFIBC and GprOMSFIBC, and returns an empty string for them without touching the
            // database or any timestamp.
            string sReturnStatus = "";

            string sSQLCmd;

            object tempVal = null;

            string sObjectNameListSemicolonSurrounded;

            string sSavedObjectToRun;

            string sObjectToRun;

            bool bChanged = false;

            try
            {
                if (iModelType == ModelTypeEnum.Hysys || iModelType == ModelTypeEnum.HysysHeatExchanger || iModelType == ModelTypeEnum.Extrusion || iModelType == ModelTypeEnum.HPOFIBC || iModelType == ModelTypeEnum.GprOMSFIBC)
                {
                    // The flag is stored as 1 or 0, and the model name passes through
                    // EscapeSqlText before it is placed between quotes.
                    sSQLCmd = "UPDATE Models SET IsDynamicCase=" + (bIsDynamicCase ? "1" : "0") + " WHERE ModelName='" + EscapeSqlText(sModelName) + "'";

                    int nRecordsAffected = 0;

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sReturnStatus = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd, out nRecordsAffected);
                    }

                    if (sReturnStatus.Length > 0)
                    {
                        goto CleanUpAndExit;
                    }

                    // The IsDynamicCase timestamp moves only when a row was actually updated, so
                    // readers comparing timestamps reload the column only after a real write.
                    if (nRecordsAffected > 0)
                    {
                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_IsDynamicCase"), DateTime.Now.ToOADate());
                    }

                    if (iModelType == ModelTypeEnum.Hysys || iModelType == ModelTypeEnum.HysysHeatExchanger)
                    {
                        // The stored separator text is turned back into semicolons before parsing.
                        // The parsed lists are written straight into the static AOLCxsNode fields
                        // that the other overload copies out.
                        sReturnStatus = HYSYSModelUtils.ObjectListToTopHEOSubflowsheetListAndHEOVarPrefixList(sObjectList.Replace(AOLConstants.SemicolonReplacement, ";"), ref AOLCxsNode.m_lstTopHEOSubflowsheet, ref AOLCxsNode.m_lstHEOVarPrefix);

                        if (sReturnStatus != "")
                        {
                            goto CleanUpAndExit;
                        }

                        // The count is taken from the newly parsed list so that the two stay
                        // consistent.
                        AOLCxsNode.NumberOfTopHEOSubflowsheets = AOLCxsNode.m_lstTopHEOSubflowsheet.Count;

                        // One zero is appended to m_lstPreviousXID for each top subflowsheet;
                        // existing entries in that list are left as they are.
                        for (int i = 0; i < AOLCxsNode.NumberOfTopHEOSubflowsheets; i++)
                        {
                            AOLCxsNode.m_lstPreviousXID.Add(0);
                        }

                        sSQLCmd = "SELECT ObjectToRun FROM Models WHERE ModelName='" + EscapeSqlText(sModelName) + "'";

                        lock (m_cnCfgDBSQLLockObject)
                        {
                            sReturnStatus = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), sSQLCmd, out tempVal);
                        }

                        if (sReturnStatus != "")
                        {
                            goto CleanUpAndExit;
                        }

                        // A null ObjectToRun in the database counts as a change and is set to
                        // "Simulation".
                        if (tempVal == System.DBNull.Value)
                        {
                            sObjectNameListSemicolonSurrounded = "";

                            sObjectToRun = "Simulation";

                            bChanged = true;
                        }
                        else
                        {
                            // The list is wrapped with the separator at both ends so that a search
                            // for separator+name+separator matches only whole entries, including
                            // the first and the last.
                            sObjectNameListSemicolonSurrounded = AOLConstants.SemicolonReplacement + sObjectList + AOLConstants.SemicolonReplacement;

                            sSavedObjectToRun = tempVal.ToString();

                            // The match ignores case. For a list "A" sep "B", a saved "b" is found
                            // and kept, while a saved "C" is not found and ObjectToRun is reset to
                            // "Simulation".
                            if (sObjectNameListSemicolonSurrounded.IndexOf(AOLConstants.SemicolonReplacement + sSavedObjectToRun + AOLConstants.SemicolonReplacement, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                sObjectToRun = sSavedObjectToRun;

                                bChanged = false;
                            }
                            else
                            {
                                bChanged = true;

                                sObjectToRun = "Simulation";
                            }
                        }

                        // ObjectList is always rewritten; ObjectToRun is written only when it was
                        // null or no longer in the list.
                        if (bChanged)
                        {
                            sSQLCmd = "UPDATE Models SET ObjectToRun='" + EscapeSqlText(sObjectToRun) + "', ObjectList='" + EscapeSqlText(sObjectList) + "' WHERE ModelName='" + EscapeSqlText(sModelName) + "'";
                        }
                        else
                        {
                            sSQLCmd = "UPDATE Models SET ObjectList='" + EscapeSqlText(sObjectList) + "' WHERE ModelName='" + EscapeSqlText(sModelName) + "'";
                        }

                        lock (m_cnCfgDBSQLLockObject)
                        {
                            sReturnStatus = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd);
                        }

                        if (sReturnStatus != "")
                        {
                            goto CleanUpAndExit;
                        }

                        // Both timestamps are bumped after any successful write, even when only
                        // ObjectList was changed.
                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ObjectToRun"), DateTime.Now.ToOADate());

                        AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ObjectList"), DateTime.Now.ToOADate());
                    }

                    // For the five handled types, the result of the overall change-timestamp
                    // update becomes the return value, so a failure there is reported even though
                    // the row updates succeeded.
                    sReturnStatus = SetConfigDBChangeTimeStamp();
                }
            }
            catch (Exception ex)
            {
                sReturnStatus = ex.Message + "\r\n" + ex.StackTrace;
            }

        CleanUpAndExit:

            if (sReturnStatus != "")
            {
                sReturnStatus += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sReturnStatus;
        }

        /// <summary>
        /// Updates the path to ai block cfg xml in models table.
        /// </summary>
        /// <param name="sModelName">Name of the model.</param>
        /// <param name="iModelType">Type of the model.</param>
        /// <param name="lstPathToAIBlockCfgXML">The list of ai block cfg xml.</param>
        /// <returns>System.String.</returns>
        public static string UpdatePathToAIBlockCfgXMLInModelsTable(string sModelName, ModelTypeEnum iModelType, List<string> lstPathToAIBlockCfgXML)
        {
            // Stores the given list as one delimited string in the Models row for sModelName, then
            // bumps its change timestamp.
            string sRetVal = "";

            try
            {
                string sSQLCmd;

                string sPathToAIBlockCfgXML;

                int nRecordsAffected;

                // An empty list stores an empty string, which removes any earlier paths from the
                // row.
                if (lstPathToAIBlockCfgXML.Count == 0)
                {
                    sPathToAIBlockCfgXML = "";
                }
                else
                {
                    // Entries are joined with AOLConstants.StringVerticalBar, so ["p1","p2"]
                    // becomes p1, the bar text, then p2; a reader must split on that same
                    // separator.
                    sPathToAIBlockCfgXML = string.Join(AOLConstants.StringVerticalBar, lstPathToAIBlockCfgXML);
                }

                // Both the joined paths and the model name pass through EscapeSqlText before being
                // quoted.
                sSQLCmd = "UPDATE Models SET PathToAIBlockCfgXML='" + EscapeSqlText(sPathToAIBlockCfgXML) + "' WHERE ModelName='" + EscapeSqlText(sModelName) + "'";

                lock (m_cnCfgDBSQLLockObject)
                {
                    sRetVal = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQLCmd, out nRecordsAffected);
                }

                if (sRetVal.Length > 0)
                {
                    goto CleanUpAndExit;
                }

                // The timestamp is bumped after any successful statement, whatever
                // nRecordsAffected holds, unlike the IsDynamicCase update.
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_PathToAIBlockCfgXML"), DateTime.Now.ToOADate());
            }
            catch (Exception ex)
            {
                sRetVal = ex.Message + "\r\n" + ex.StackTrace;
            }

        CleanUpAndExit:

            if (sRetVal != "")
            {
                sRetVal += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            // Empty on success; otherwise the error text with this routine's name appended.
            return sRetVal;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal.
        /// </summary>
        /// <param name="sText">The text.</param>
        /// <returns>System.String.</returns>
    }
}

/*
 * Runs one offline-to-online conversion through shared static state. InitializationForOff2On
 * claims the server with m_CxsInUse and resets the counters, and OpenModelFile loads the case into
 * m_CxsCase. GenerateVariableList then walks the case's variables and passes each folder and
 * variable row to AddANodeEO, which queues INSERT statements in m_lstRow; CommitRowsForAPEO
 * flushes them whenever a batch fills. FinalizeVarListDBOnSuccess or FinalizeVarListDBOnError
 * flushes or discards the remaining rows and closes m_cnVarList, and
 * CleanUpAfterVariableListGeneration releases the busy flag. AUOffToOn runs this whole sequence
 * for one model under its own m_ACMInUse guard, and the steps mostly report failure as a returned
 * non-empty string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using AspenTech.AspenCxs;
using AspenTech.CxSharp;
using SimulatorUtils;

namespace AOLUtils
{
    // State and steps of an offline-to-online run: open the model, write its variable tree into the model's
    // variable-list database (VarList rows, committed in batches), then finalize and clean up.
    public static class ConfigUtils
    {
        /// <summary>
        /// AddANodeEO gives an XID only to VAR_TYPE_DATA rows; GenerateVariableList writes its
        /// block folders as NODE_TYPE_DATA.
        /// </summary>
        public enum ETreeNodeType { VAR_TYPE_DATA = 0, NODE_TYPE_DATA = 1, NODE_TYPE_PLACEHOLDER = 2 }

        public static string AOLSysWorkDirModifiedProjectNameConfig = "";
        /// <summary>
        /// While m_CxsInUse is set, InitializationForOff2On refuses a new run. The flag is cleared
        /// only by CleanUpAfterVariableListGeneration, CxsUtils.InitializeCxsAttributes or the
        /// catch in AUOffToOn. m_ACMInUse guards AUOffToOn alone.
        /// </summary>
        public static bool m_ACMInUse, m_CxsInUse;
        public static CxsCase m_CxsCase;
        public static ModelTypeEnum m_ModelType;
        /// <summary>
        /// GenerateVariableList sets m_VarDBDataFilePathName, and FinalizeVarListDBOnError deletes
        /// that file; initialization resets it to "" so a run that never created a database deletes
        /// nothing.
        /// </summary>
        public static string m_ModelName = "", m_VarDBDataFilePathName = "";
        /// <summary>
        /// Joins block path parts into the dicBlockID keys and the folder LongName; blocks are
        /// still split on '.', so changing this changes only the stored path text.
        /// </summary>
        public static string m_EODelimiter = ".";
        public static SqlConnection m_cnVarList;
        /// <summary>
        /// m_ID is the last VarList ID handed out, shared by folders and variables. m_APEO_XID
        /// counts variables over the whole model. m_Pos is the index of the last queued row, and it
        /// is -1 when nothing is waiting, which callers test before a final commit.
        /// </summary>
        public static int m_APEO_XID, m_ID, m_NumberOfNodesProcessed, m_Pos = -1;
        /// <summary>
        /// Read only by IsIncluded; top-level variables are included by default, while calculators,
        /// performance tables and component-wise information are left out unless their flag is set.
        /// </summary>
        public static bool m_IncludeComponentWiseInfo, m_IncludePerformanceTables, m_IncludeCalulator, m_IncludeTopLevelEOVars = true;
        /// <summary>
        /// Receives progress messages, and its StopTask is checked after every committed batch.
        /// </summary>
        public static ICallBackAgent m_Off2OnCallBackAgent;
        // Key "<unit type id>_<UNIT>" of a unit that the project does not have yet; value: the unit as in the model.
        public static Dictionary<string, string> m_dicCustomUnitsUsedByAPEOVarList = new Dictionary<string, string>();
        // "<path of the AI block's xml variable>|<xml>" of each AI block of the model.
        public static List<string> m_lstPathToAIBlock = new List<string>();

        /// <summary>
        /// INSERT statements not yet written; they are cleared only after a successful commit or by
        /// the finalize and cleanup steps.
        /// </summary>
        static readonly List<string> m_lstRow = new List<string>();
        /// <summary>
        /// Rows per commit; initialization replaces any value of 0 or less with 1000.
        /// </summary>
        static int m_iMaxNumberOfNodesPerBatch = 1000;
        /// <summary>
        /// A variable whose short name matches this (ignoring case) marks an AI block, and its path
        /// and value are kept in m_lstPathToAIBlock.
        /// </summary>
        const string AIBlockCfgXMLName = "AIBlockCfgXML";

        public static string InitializationForOff2On(short iModelType, string sOffDir, string sOnDir, int iMaxNumberOfNodesPerBatch, ref ICallBackAgent xCallBackAgent)
        {
            if (m_CxsInUse)
                return AOLLocalization.Properties.Resources.ConfigurationServerIsBusyPleaseTryAgainLater;
            if (!Directory.Exists(sOffDir))
                return string.Format(AOLLocalization.Properties.Resources.FolderDoesNotExist, sOffDir);
            // The busy flag is set only after both checks pass, so a refused call leaves it
            // untouched; once it is set, the caller has to reach
            // CleanUpAfterVariableListGeneration or later runs are refused.
            m_CxsInUse = true;
            m_ModelType = (ModelTypeEnum)iModelType;
            // Clears the per-run lists so that AI blocks and XIDs from an earlier model do not
            // carry over.
            m_lstPathToAIBlock.Clear();
            AOLCxsNode.m_lstPreviousXID.Clear();
            Directory.CreateDirectory(sOnDir);
            return InitializationForAPEOOff2On(ref xCallBackAgent, iMaxNumberOfNodesPerBatch);
        }

        public static string InitializationForAPEOOff2On(ref ICallBackAgent xCallBackAgent)
        {
            // Passing 0 selects the default batch size of 1000.
            return InitializationForAPEOOff2On(ref xCallBackAgent, 0);
        }

        static string InitializationForAPEOOff2On(ref ICallBackAgent xCallBackAgent, int iMaxNumberOfNodesPerBatch)
        {
            m_Off2OnCallBackAgent = xCallBackAgent;
            // Example: 0 or -5 gives commits every 1000 rows, and 250 gives commits every 250
            // rows.
            m_iMaxNumberOfNodesPerBatch = iMaxNumberOfNodesPerBatch > 0 ? iMaxNumberOfNodesPerBatch : 1000;
            m_lstRow.Clear();
            m_Pos = -1;
            // Resets the counters so IDs and XIDs start again at 1 in each generated database; the
            // root row therefore gets ID 1.
            m_ID = 0;
            m_APEO_XID = 0;
            m_NumberOfNodesProcessed = 0;
            m_VarDBDataFilePathName = "";
            return "";
        }

        public static void SendOff2OnMessage(string sMessage)
        {
            CallBackAgent.SendMessageBack(m_Off2OnCallBackAgent, sMessage);
        }

        // Opens <sOffDir>\<sModelName> in the simulator (stand-in: AspenTech.AspenCxs.CxsCase) as m_CxsCase.
        public static string OpenModelFile(string sOffDir, short iModelType, bool bHasHEOSubflowsheetFromUserInput, string sModelName, int nSecondsToWaitAfterOpen)
        {
            string sErr = "";
            try
            {
                string sPath = Path.Combine(sOffDir, sModelName);
                // This is checked before any state is touched, so a missing file leaves
                // m_ModelName and m_CxsCase as they were.
                if (!File.Exists(sPath))
                    return string.Format(AOLLocalization.Properties.Resources.ModelFileDoesNotExist, sPath);
                m_ModelName = sModelName;
                m_ModelType = (ModelTypeEnum)iModelType;
                m_CxsCase = new CxsCase(sPath);
                if (nSecondsToWaitAfterOpen > 0)
                    Thread.Sleep(nSecondsToWaitAfterOpen * 1000);
                // Looks for any variable inside a block other than Solver. m_CxsCase stays open
                // even when this check fails, so the caller still has to close it.
                if (bHasHEOSubflowsheetFromUserInput && !m_CxsCase.Variables.Exists(v => v.Block != "" && !v.Name.StartsWith("Solver.", StringComparison.OrdinalIgnoreCase)))
                    sErr = "The model is said to have EO subflowsheets but " + sModelName + " has none.";
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
            // Routine adds the routine name only when there is an error, so success still returns
            // "".
            return Routine(sErr, MethodBase.GetCurrentMethod());
        }

        // Writes the variable tree of m_CxsCase into the model's variable-list database in sOnDir.
        public static string GenerateVariableList(IAOLConfig xTheConfig, short iModelType, string sModelName, string sOnDir, int iWaitTime)
        {
            string sErr = "";
            try
            {
                sErr = FileFolderUtils.GetVarListDBName(iModelType, (short)APlusRunType.Simulator, sModelName, out string sHsh, out string sVarDBFileName, out string sVersion);
                if (sErr != "") goto Done;
                // Creates the database file that m_VarDBDataFilePathName points to, under sOnDir
                // with the name and version from the previous call.
                sErr = AppUtils.CreateVarDB(AppContentBase.ProjectName, sOnDir, sVarDBFileName, sVersion);
                if (sErr != "") goto Done;
                m_VarDBDataFilePathName = Path.Combine(sOnDir, sVarDBFileName);
                m_ModelName = sModelName;
                // The connection stays open in m_cnVarList after this method returns; only the
                // finalize methods close it.
                sErr = SQLDBUtils.ConnectToDBByProjectNameDataFilePathName(AppContentBase.ProjectName, m_VarDBDataFilePathName, out m_cnVarList);
                if (sErr != "") goto Done;
                // Empties VarList so a rerun into an existing database does not collide with IDs
                // that restart at 1.
                sErr = SQLDBUtils.ExecuteNonQuery(m_cnVarList, "DELETE FROM VarList");
                if (sErr != "") goto Done;

                UnitsGroup xUnitsGroup = AppContentBase.m_TheStaticProjInfo.theUnitsGroup;
                bool bHYSYS = m_ModelType == ModelTypeEnum.Hysys || m_ModelType == ModelTypeEnum.HysysHeatExchanger;
                // Maps each joined block path to its folder row ID. The comparer ignores case, so
                // blocks that differ only in case share one folder.
                Dictionary<string, int> dicBlockID = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // iNoXID is the XID counter for folders. AddANodeEO increments it only for
                // variables, so it stays 0.
                int iRootID = 0, iNoXID = 0, nVars = 0;
                sErr = AddANodeEO(xUnitsGroup, 0, (short)VarTreePrefix.FOLDERNODEPREFIX, "Root", "", "", 0, 0, (short)APValidationMethod.NOVALIDATION,
                    (short)APNodeEditabilityOption.NONEEDITABLE, 1e+30, -1e+30, 3.6e+38, ref iRootID, ref iNoXID, "Root");
                foreach (SimVariable v in m_CxsCase.Variables)
                {
                    // This is tested at the start of each pass because the previous variable's
                    // AddANodeEO may have failed or returned the cancel text after a batch commit.
                    if (sErr != "") goto Done;
                    if (!IsIncluded(v)) continue;
                    if (v.ShortName.Equals(AIBlockCfgXMLName, StringComparison.OrdinalIgnoreCase))
                        m_lstPathToAIBlock.Add(v.Name + "|" + v.Value);
                    // Parent: one folder node per block of the path.
                    int iPID = iRootID;
                    string sPath = "";
                    // Example: Block "B1.Feed" adds folder "B1" under the root and then "Feed"
                    // under B1 with LongName "B1.Feed". A later variable in "B1.Feed" reuses both
                    // folder IDs, and a variable with no block hangs directly under the root.
                    foreach (string sPart in v.Block == "" ? new string[0] : v.Block.Split('.'))
                    {
                        sPath = sPath == "" ? sPart : sPath + m_EODelimiter + sPart;
                        if (!dicBlockID.TryGetValue(sPath, out int iID))
                        {
                            sErr = AddANodeEO(xUnitsGroup, iPID, (short)ETreeNodeType.NODE_TYPE_DATA, sPart, "", "", 0, 2, -1, -1, 1e+30, -1e+30, 3.6e+38, ref iID, ref iNoXID, sPath);
                            if (sErr != "") goto Done;
                            dicBlockID.Add(sPath, iID);
                        }
                        iPID = iID;
                    }
                    // HYSYS: variables of a top EO subflowsheet are named within it; XIDs run over the whole model (its X files).
                    string sLongName = v.Name;
                    // For HYSYS, the first name segment is matched against the top subflowsheets,
                    // ignoring case. Example: "SF1.Temp", with SF1 at index 0, is stored as
                    // m_lstHEOVarPrefix[0] followed by ".Temp".
                    int iSF = bHYSYS ? AOLCxsNode.m_lstTopHEOSubflowsheet.FindIndex(s => s.Equals(v.Name.Split('.')[0], StringComparison.OrdinalIgnoreCase)) : -1;
                    if (iSF >= 0)
                        sLongName = AOLCxsNode.m_lstHEOVarPrefix[iSF] + v.Name.Substring(AOLCxsNode.m_lstTopHEOSubflowsheet[iSF].Length);
                    int iNodeID = 0;
                    // Variables pass m_APEO_XID instead of iNoXID, so their XIDs run 1, 2, 3... in
                    // the order the variables are listed.
                    sErr = AddANodeEO(xUnitsGroup, iPID, (short)ETreeNodeType.VAR_TYPE_DATA, v.ShortName, v.Value, v.UOM, PhysicalTypeID(xUnitsGroup, v.PhysicalType),
                        2, (short)v.BoundType, (short)v.Spec, v.Upper, v.Lower, v.Step, ref iNodeID, ref m_APEO_XID, sLongName);
                    // nVars counts included variables and becomes NumVar in XFileTimeStamp.
                    nVars++;
                }
                if (sErr != "") goto Done;
                // Flushes the last, partly filled batch.
                if (m_Pos >= 0) sErr = CommitRowsForAPEO();
                if (sErr != "") goto Done;
                sErr = AcknowledgeNumberOfProcessedNodes(m_Off2OnCallBackAgent, m_NumberOfNodesProcessed);
                if (sErr != "") goto Done;
                // Update first, and insert only when no 'VarList' row matched, so the table ends
                // with the count in either case.
                sErr = SQLDBUtils.ExecuteNonQuery(m_cnVarList, "UPDATE XFileTimeStamp SET NumVar = " + nVars + " WHERE Name = 'VarList'", out int nRows);
                if (sErr == "" && nRows == 0)
                    sErr = SQLDBUtils.ExecuteNonQuery(m_cnVarList, "INSERT INTO XFileTimeStamp (Name, NumVar) VALUES ('VarList', " + nVars + ")");
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
        // Every failure, including caught exceptions, passes through Routine once here.
        Done:
            return Routine(sErr, MethodBase.GetCurrentMethod());
        }

        // Variables the model's include flags leave out: calculators, performance tables, component-wise
        // information (a block of the path named so), and variables of the flowsheet itself.
        static bool IsIncluded(SimVariable v)
        {
            // Solver variables are always left out, whatever the flags say.
            if (v.Name.StartsWith("Solver.", StringComparison.OrdinalIgnoreCase)) return false;
            // A variable with no block belongs to the flowsheet itself.
            if (v.Block == "") return m_IncludeTopLevelEOVars;
            // Any segment of the block path counts, and the test is a prefix match ignoring case;
            // for example "Flash.Calculator2" is dropped when calculators are excluded.
            foreach (string sPart in v.Block.Split('.'))
            {
                if (!m_IncludeCalulator && sPart.StartsWith("Calculator", StringComparison.OrdinalIgnoreCase)) return false;
                if (!m_IncludePerformanceTables && sPart.StartsWith("PerformanceTable", StringComparison.OrdinalIgnoreCase)) return false;
                if (!m_IncludeComponentWiseInfo && sPart.StartsWith("Component", StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        static int PhysicalTypeID(UnitsGroup xUnitsGroup, string sPhysicalType)
        {
            // Empty or UNTYPED types map to Dimensionless.
            if (sPhysicalType == "" || sPhysicalType.Equals("UNTYPED", StringComparison.OrdinalIgnoreCase))
                return (int)global::AspenTech.DataAccess.PhysicalDimensionType.Dimensionless;
            // A failed lookup gives 0; AddANodeEO then stores no unit column, because its unit
            // lookup needs an ID above 0.
            return xUnitsGroup.GetUTIDBySysUTName(sPhysicalType, out int iUTID) == "" ? iUTID : 0;
        }

        // Adds one VarList row (node or variable) to the batch; a variable gets the next XID. iNodeID returns the row's ID.
        public static string AddANodeEO(UnitsGroup xUnitsGroup, int iPID, short iNodeType, string sName, string sValue, string sUOM, int iPhyTypeID,
            int iObjectType, short iBoundType, short iSpec, double dUpper, double dLower, double dStep, ref int iNodeID, ref int iXID, string sLongName)
        {
            try
            {
                // A pre-increment, so IDs start at 1 after a reset and folders and variables share
                // one sequence.
                iNodeID = ++m_ID;
                int iThisXID = 0;
                string sUnitsType = "", sUnitCol = "0";
                if (iNodeType == (short)ETreeNodeType.VAR_TYPE_DATA)
                {
                    // Only variables consume an XID; other rows store XID 0.
                    iThisXID = ++iXID;
                    string sUTID = iPhyTypeID.ToString(CultureInfo.InvariantCulture);
                    if (xUnitsGroup.dicUnitType.ContainsKey(sUTID))
                        sUnitsType = xUnitsGroup.dicUnitType[sUTID].DisplayName;
                    // When the unit is not in the project for this physical type, it is recorded
                    // once per type and upper-cased unit (for example key "12_KG/HR"), and UnitCol
                    // stays 0.
                    if (sUOM != "" && iPhyTypeID > 0)
                    {
                        if (xUnitsGroup.GetUIDByNameByAppType(UOMPurposeEnum.Unit, AOLAppTypeEnum.APLUS, iPhyTypeID, sUOM, out string sIndex) == "")
                            sUnitCol = sIndex;
                        else
                            m_dicCustomUnitsUsedByAPEOVarList[sUTID + "_" + sUOM.ToUpperInvariant()] = sUOM;
                    }
                }
                double dValue;
                // A value that is not numeric is stored as NULL; a numeric one is reparsed and
                // written with invariant culture, for example "1.5e3" becomes 1500.
                string sValueSQL = double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue) ? N(dValue) : "NULL";
                m_lstRow.Add("INSERT INTO VarList (ID, ParentID, NodeType, NodeText, LongName, ObjectType, Value, Units, UnitsType, UnitRow, UnitCol, BoundType, Spec, UpperBound, LowerBound, StepBound, XID) VALUES ("
                    + iNodeID + ", " + iPID + ", " + iNodeType + ", " + Q(sName) + ", " + Q(sLongName) + ", " + iObjectType + ", " + sValueSQL + ", " + Q(sUOM) + ", " + Q(sUnitsType)
                    + ", " + iPhyTypeID + ", " + sUnitCol + ", " + iBoundType + ", " + iSpec + ", " + N(dUpper) + ", " + N(dLower) + ", " + N(dStep) + ", " + iThisXID + ")");
                m_Pos = m_lstRow.Count - 1;
                // When the batch is full, the commit result, either an error or the cancel text,
                // becomes this call's result and stops the caller's loop.
                return m_lstRow.Count >= m_iMaxNumberOfNodesPerBatch ? CommitRowsForAPEO() : "";
            }
            catch (Exception ex)
            {
                return Routine(ex.Message + "\r\n" + ex.StackTrace, MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Wraps the text in single quotes after StringUtils.ToDBReadyString.
        /// </summary>
        static string Q(string s) { return "'" + StringUtils.ToDBReadyString(s) + "'"; }
        /// <summary>
        /// "R" with invariant culture gives a round-trippable number with '.' as the decimal point
        /// in any locale.
        /// </summary>
        static string N(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }

        // Writes the batched rows to VarList.
        public static string CommitRowsForAPEO()
        {
            // With nothing queued this does nothing, so repeated calls are harmless.
            if (m_lstRow.Count == 0) return "";
            string sErr = SQLDBUtils.ExecuteCommands(m_cnVarList, m_lstRow.ToArray());
            // On failure the rows stay queued and m_Pos is kept, so a later finalize would try
            // them again.
            if (sErr != "") return Routine(sErr, MethodBase.GetCurrentMethod());
            // Counts only rows actually written.
            m_NumberOfNodesProcessed += m_lstRow.Count;
            m_lstRow.Clear();
            m_Pos = -1;
            // Cancellation is seen only here, after a batch is written, and is reported as an
            // error string so the run stops.
            if (m_Off2OnCallBackAgent != null && m_Off2OnCallBackAgent.StopTask)
                return AOLLocalization.Properties.Resources.Canceling;
            return "";
        }

        public static string AcknowledgeNumberOfProcessedNodes(ICallBackAgent xCallBackAgent, int nNodes)
        {
            CallBackAgent.SendMessageBack(xCallBackAgent, nNodes.ToString(CultureInfo.CurrentCulture) + " nodes processed.");
            return "";
        }

        public static string GetRsCountFromVarDBB(ref SqlConnection cn, string sSQL, ref int nCount)
        {
            string sErr = SQLDBUtils.CountRs(cn, sSQL, out int n);
            // nCount is left unchanged when the count fails.
            if (sErr == "") nCount = n;
            return sErr;
        }

        // The AI blocks found by GenerateVariableList: block paths (the xml variable's path without its last part) and xmls.
        public static string TrimPathToAIBlock(ModelTypeEnum eModelType, out List<string> lstPathToAIBlock, out List<string> lstAIBlockCfgXML)
        {
            lstPathToAIBlock = new List<string>();
            lstAIBlockCfgXML = new List<string>();
            foreach (string s in m_lstPathToAIBlock)
            {
                // The split is at the first '|', so the xml may itself contain '|'.
                int i = s.IndexOf('|');
                string sVarPath = s.Substring(0, i);
                // The block is the path up to its last '.', or "" when there is none; for example
                // "A.B.AIBlockCfgXML" gives "A.B".
                string sBlock = sVarPath.Substring(0, Math.Max(0, sVarPath.LastIndexOf('.')));
                // Only the first xml found for a block is kept.
                if (lstPathToAIBlock.Contains(sBlock)) continue;
                lstPathToAIBlock.Add(sBlock);
                lstAIBlockCfgXML.Add(s.Substring(i + 1));
            }
            return "";
        }

        public static string FinalizeVarListDBOnSuccess()
        {
            // Commits only when a connection is open and rows are waiting.
            string sErr = m_cnVarList != null && m_Pos >= 0 ? CommitRowsForAPEO() : "";
            CloseVarListDB();
            return sErr;
        }

        // Closes and deletes the incomplete variable-list database this run opened.
        public static string FinalizeVarListDBOnError()
        {
            // This is captured before CloseVarListDB sets m_cnVarList to null.
            bool bOpened = m_cnVarList != null;
            m_lstRow.Clear();
            m_Pos = -1;
            CloseVarListDB();
            // Deletes files only when this run opened a connection and the file exists.
            return bOpened && File.Exists(m_VarDBDataFilePathName) ? FileFolderUtils.DeleteSQLDBFiles(m_VarDBDataFilePathName) : "";
        }

        static void CloseVarListDB()
        {
            if (m_cnVarList == null) return;
            SQLDBUtils.CloseDBConnection(ref m_cnVarList, true);
            m_cnVarList = null;
        }

        /// <summary>
        /// Does not close m_CxsCase or the database, so it has to come after a finalize step.
        /// </summary>
        public static string CleanUpAfterVariableListGeneration()
        {
            m_lstRow.Clear();
            m_Pos = -1;
            m_Off2OnCallBackAgent = null;
            m_CxsInUse = false;
            return "";
        }

        // Offline to online for an ACM (custom modeler) model: copy the files, then generate its variable list
        // and record in the project's Models table whether the case is dynamic.
        public static string AUOffToOn(string sProjectName, string sConfigDataFilePathName, bool bDoCopy, string sNames, string sTypes, bool bGenVarList, int iMID,
            short iModelType, string sModelName, string sOffDir, string sOnDir, bool bHasHEOSubflowsheet, short iAPRunType, ref ICallBackAgent xCallBackAgent)
        {
            string sErr = "";
            // This guard is separate from m_CxsInUse, which InitializationForOff2On checks later.
            if (m_ACMInUse)
                return AOLLocalization.Properties.Resources.ConfigurationServerIsBusyPleaseTryAgainLater;
            m_ACMInUse = true;
            try
            {
                if (bDoCopy && sNames.Length > 0)
                {
                    CallBackAgent.SendMessageBack(xCallBackAgent, AOLLocalization.Properties.Resources.CopyingFilesToOnlineDirectory);
                    sErr = FileFolderUtils.CopyFilesFoldersFromOfflineToOnline(sModelName, sOffDir, sOnDir, sNames, sTypes);
                    if (sErr != "") goto Done;
                    CallBackAgent.SendMessageBack(xCallBackAgent, AOLLocalization.Properties.Resources.FilesCopiedToOnlineDirectory);
                }
                // Skipping generation still passes through Done, which releases m_ACMInUse.
                if (!bGenVarList) goto Done;
                // A batch size of 0 here selects 1000 rows.
                sErr = InitializationForOff2On(iModelType, sOffDir, sOnDir, 0, ref xCallBackAgent);
                if (sErr != "") goto Done;
                SendOff2OnMessage(string.Format(AOLLocalization.Properties.Resources.OpeningModelThisMayTakeAFewMinutes, sModelName));
                sErr = OpenModelFile(sOffDir, iModelType, bHasHEOSubflowsheet, sModelName, 0);
                if (sErr == "")
                    sErr = GenerateVariableList(null, iModelType, sModelName, sOnDir, 0);
                if (sErr == "")
                {
                    // Any RunMode equal to "Dynamic" (ignoring case) stores IsDynamicCase=1; every
                    // other RunMode stores 0.
                    bool bDynamic = m_CxsCase.Solver.RunMode.Equals("Dynamic", StringComparison.OrdinalIgnoreCase);
                    sErr = SQLDBUtils.ConnectToDBByProjectNameDataFilePathName(sProjectName, sConfigDataFilePathName, out SqlConnection cn);
                    if (sErr == "")
                    {
                        sErr = SQLDBUtils.ExecuteNonQuery(cn, "UPDATE Models SET IsDynamicCase=" + (bDynamic ? "1" : "0") + " WHERE MID=" + iMID);
                        SQLDBUtils.CloseDBConnection(ref cn, true);
                    }
                }
                // The case is closed whether or not the earlier steps succeeded.
                if (m_CxsCase != null) m_CxsCase.CloseCase();
                m_CxsCase = null;
                // On error the result of FinalizeVarListDBOnError is dropped, so the first error
                // is the one reported.
                if (sErr == "") sErr = FinalizeVarListDBOnSuccess(); else FinalizeVarListDBOnError();
                CleanUpAfterVariableListGeneration();
                if (sErr == "") SendOff2OnMessage(AOLLocalization.Properties.Resources.ModelVariableListGenerated);
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
                // An exception may skip CleanUpAfterVariableListGeneration, so the busy flag is
                // cleared here.
                m_CxsInUse = false;
            }
        Done:
            m_ACMInUse = false;
            return Routine(sErr, MethodBase.GetCurrentMethod());
        }

        static string Routine(string sErr, MethodBase xMethod)
        {
            // Appends "\r\nRoutine=", the class name and the method signature to a non-empty
            // error.
            return sErr == "" ? "" : sErr + "\r\nRoutine=" + xMethod.ReflectedType.Name + "." + xMethod.ToString();
        }
    }
}

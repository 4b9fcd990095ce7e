/*
 * Static helpers for a configuration database and its server folders. They read per-model include
 * flags into shared ConfigUtils fields, load custom units of measure from a model's .inp file and
 * add the consistent ones to the Units table and VarList, and reset journal, script and
 * configuration data. They also keep a bounded change log and run file and folder operations gated
 * by a password. CollectAspenPlusCustomUOMFromInpFile fills m_dicPhysicalTypeUDicSimCustomUnits
 * and ProcessCustmUnitsUsedByAPEOVarList reads it, so the collect step must run first. Each method
 * returns an empty string on success and otherwise an error text ending with a "Routine=" line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        /// <summary>
        /// Sets the four shared AOLUtils.ConfigUtils include flags for the model being configured.
        /// Only the EDR_Flowsheet and Cxs_IBSurrogateUnit model types read their flags from the
        /// Models table through GetIncludeFlags. Every other type gets the fixed defaults below.
        /// </summary>
        private static string SetIncludeFlags(string sModelName, AOLUtils.ModelTypeEnum iModelType)
        {
            string sRslt = "";
            try
            {
                // The defaults are written before the switch, so a model type with no case never
                // keeps flags left over from an earlier call.
                AOLUtils.ConfigUtils.m_IncludeComponentWiseInfo = false;
                AOLUtils.ConfigUtils.m_IncludePerformanceTables = false;
                AOLUtils.ConfigUtils.m_IncludeCalulator = false;
                AOLUtils.ConfigUtils.m_IncludeTopLevelEOVars = true;
                switch (iModelType)
                {
                    case AOLUtils.ModelTypeEnum.EDR_Flowsheet:
                    case AOLUtils.ModelTypeEnum.Cxs_IBSurrogateUnit:
                        bool bIncludeComponentWiseInfo;
                        bool bIncludePerformanceTables;
                        bool bIncludeCalulator;
                        bool bIncludeTopLevelEOVars;
                        sRslt = ConfigDLLAppContent.GetIncludeFlags(sModelName, iModelType, out bIncludeComponentWiseInfo, out bIncludePerformanceTables, out bIncludeCalulator, out bIncludeTopLevelEOVars);
                        // On a lookup error the method breaks out before the assignments, so the
                        // shared fields keep the defaults set above and the error text is
                        // returned.
                        if (sRslt != "")
                        {
                            break;
                        }
                        AOLUtils.ConfigUtils.m_IncludeComponentWiseInfo = bIncludeComponentWiseInfo;
                        AOLUtils.ConfigUtils.m_IncludePerformanceTables = bIncludePerformanceTables;
                        AOLUtils.ConfigUtils.m_IncludeCalulator = bIncludeCalulator;
                        AOLUtils.ConfigUtils.m_IncludeTopLevelEOVars = bIncludeTopLevelEOVars;
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception is turned into its message plus stack trace and returned as the
                // result instead of being thrown to the caller.
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sRslt.Length > 0)
            {
                // Any error gets the declaring class name and the method signature appended on a
                // new line, for example "...\r\nRoutine=ConfigDLLAppContent.System.String
                // SetIncludeFlags(...)".
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Reads the four include flags for one model from the Models table. Only the two
        /// flowsheet-style model types query the table, and any other type returns the out defaults
        /// with an empty result. The row is matched on ModelName only.
        /// </summary>
        public static string GetIncludeFlags(string sModelName, AOLUtils.ModelTypeEnum iModelType,
            out bool bIncludeComponentWiseInfo, out bool bIncludePerformanceTables, out bool bIncludeCalulator, out bool bIncludeTopLevelEOVars)
        {
            string sRslt = "";
            string sCmd;
            System.Data.DataTable theDataTable = null;
            // The out values are set first so the caller gets these defaults on every path,
            // including a query error, a wrong row count or an exception.
            bIncludeComponentWiseInfo = false;
            bIncludePerformanceTables = false;
            bIncludeCalulator = false;
            bIncludeTopLevelEOVars = true;
            try
            {
                switch (iModelType)
                {
                    case AOLUtils.ModelTypeEnum.EDR_Flowsheet:
                    case AOLUtils.ModelTypeEnum.Cxs_IBSurrogateUnit:
                        // The model name is put inside single quotes in the SQL text, so it goes
                        // through EscapeSqlText first.
                        sCmd = "SELECT IncludeComponentWiseInfo, IncludePerformanceTables, IncludeCalulator, IncludeTopLevelEOVars FROM Models WHERE ModelName='" + EscapeSqlText(sModelName) + "'";
                        // Config-database calls in this class run under m_cnCfgDBSQLLockObject so
                        // that only one of them uses the shared connection at a time.
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            sRslt = AOLUtils.SQLDBUtils.GetCliRS(ConfigDLLAppContent.GetCfgDBCn(), sCmd, out theDataTable);
                        }
                        if (sRslt.Length > 0)
                        {
                            break;
                        }
                        // Exactly one matching row is required. Zero rows or duplicate model names
                        // both give the localized error containing the full SQL statement, and the
                        // flags keep their defaults.
                        if (theDataTable.Rows.Count != 1)
                        {
                            sRslt = string.Format(AOLLocalization.Properties.Resources.ThereShouldBeOnlyOneRecordForTheSQLStatementOf, sCmd);
                            break;
                        }
                        DataRow dr = theDataTable.Rows[0];
                        // Each column is cast straight to bool. A DBNull or non-boolean value
                        // throws, which the catch below turns into the error result.
                        bIncludeComponentWiseInfo = (bool)dr["IncludeComponentWiseInfo"];
                        bIncludePerformanceTables = (bool)dr["IncludePerformanceTables"];
                        bIncludeCalulator = (bool)dr["IncludeCalulator"];
                        bIncludeTopLevelEOVars = (bool)dr["IncludeTopLevelEOVars"];
                        break;
                }
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            // The DataTable is cleared and disposed after the try/catch, so this runs on success,
            // on the break paths and after an exception.
            if (theDataTable != null)
            {
                theDataTable.Clear();
                theDataTable.Dispose();
                theDataTable = null;
            }
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Loads every custom unit of measure listed in the model's .inp file into
        /// m_dicPhysicalTypeUDicSimCustomUnits. It then has the units group compute and check their
        /// multipliers and offsets against the engineering base system. A missing file or a
        /// duplicate unit ends the call with an error, and a file with no custom units succeeds
        /// with an empty dictionary.
        /// </summary>
        public static string CollectAspenPlusCustomUOMFromInpFile(string sModelName, string sOffDir)
        {
            string sRslt = "";
            try
            {
                // All state from a previous call is cleared first, including the inner
                // dictionaries, so results from two models are never merged.
                m_APEOInpFilePathName = "";
                AOLUtils.ConfigUtils.m_dicCustomUnitsUsedByAPEOVarList.Clear();
                foreach (Dictionary<string, AOLUtils.SimCustomUnits> dic in m_dicPhysicalTypeUDicSimCustomUnits.Values)
                {
                    dic.Clear();
                }
                m_dicPhysicalTypeUDicSimCustomUnits.Clear();

                // ChangeExtension with null drops the extension, so a model name "Plant.bkp" with
                // sOffDir "D:\Off" gives the path "D:\Off\Plant.inp".
                string sModelNameWithoutExtension =
                    System.IO.Path.ChangeExtension(sModelName, null);
                m_APEOInpFilePathName = System.IO.Path.Combine(sOffDir, sModelNameWithoutExtension + ".inp");
                if (!System.IO.File.Exists(m_APEOInpFilePathName))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.FileDoesNotExist, m_APEOInpFilePathName);
                    goto exitpt;
                }
                List<string> lstCustomUOMPhysicalType;
                List<string> lstCustomUOM;
                List<string> lstUOMSystem;
                List<double> lstMultiplier;
                List<double> lstOffset;
                // The reader returns five parallel lists. Entry i of each list describes the same
                // unit, so the loop below indexes all five with the same i.
                sRslt = AOLUtils.FileFolderUtils.ReadAllAspenPlusCustomUOMFromInpFile(m_APEOInpFilePathName,
                    out lstCustomUOMPhysicalType, out lstCustomUOM, out lstUOMSystem, out lstMultiplier, out lstOffset);
                if (sRslt != "")
                {
                    goto exitpt;
                }
                // No custom units is not an error; the method returns "" and leaves the dictionary
                // empty.
                if (lstCustomUOMPhysicalType.Count == 0)
                {
                    goto exitpt;
                }
                for (int i = 0; i < lstCustomUOMPhysicalType.Count; i++)
                {
                    string sCustomUOMPhysicalType = lstCustomUOMPhysicalType[i];
                    string sCustomUOM = lstCustomUOM[i];
                    string sUOMSyste = lstUOMSystem[i];
                    double dMultiplier = lstMultiplier[i];
                    double dOffset = lstOffset[i];

                    // The outer key is the upper-cased physical type. The inner key is the
                    // upper-cased unit name, so both lookups ignore case.
                    string sKey = sCustomUOMPhysicalType.ToUpper();
                    Dictionary<string, AOLUtils.SimCustomUnits> dic;
                    if (!m_dicPhysicalTypeUDicSimCustomUnits.ContainsKey(sKey))
                    {
                        dic = new Dictionary<string, AOLUtils.SimCustomUnits>();
                        m_dicPhysicalTypeUDicSimCustomUnits.Add(sKey, dic);
                    }
                    else
                    {
                        dic = m_dicPhysicalTypeUDicSimCustomUnits[sKey];
                    }
                    AOLUtils.SimCustomUnits currSimCustomUnits = new AOLUtils.SimCustomUnits(sCustomUOMPhysicalType, sCustomUOM, sUOMSyste, dMultiplier, dOffset, true);
                    string sKeyInner = sCustomUOM.ToUpper();
                    // Two units whose names differ only in case under the same physical type count
                    // as a duplicate. The method stops here and leaves the entries already added
                    // in the dictionary.
                    if (dic.ContainsKey(sKeyInner))
                    {
                        sRslt = string.Format(AOLLocalization.Properties.Resources.AlreadyExists, sCustomUOM);
                        goto exitpt;
                    }
                    dic.Add(sKeyInner, currSimCustomUnits);
                }
                bool bMUOWithToolTip;
                // The whole two-level dictionary is passed by ref to have multipliers and offsets
                // worked out against the engineering base system of the current units group.
                sRslt = AOLUtils.SimCustomUnits.UpdateMultiplierAndOffset(AOLUtils.UOMSystemTypeEnum.EngineeringBase,
                    AOLUtils.AppContentBase.m_TheStaticProjInfo.theUnitsGroup, ref m_dicPhysicalTypeUDicSimCustomUnits, out bMUOWithToolTip);
                if (sRslt != "")
                {
                    goto exitpt;
                }

                // The result of this consistency check becomes the method's result. It flags units
                // whose simulator values disagree with the units group, which
                // ProcessCustmUnitsUsedByAPEOVarList reads afterwards.
                sRslt = AOLUtils.AppContentBase.m_TheStaticProjInfo.theUnitsGroup.CheckMultiplersAndOffsetsDefinedInSim(AOLUtils.UOMSystemTypeEnum.EngineeringBase, m_dicPhysicalTypeUDicSimCustomUnits);
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Turns the custom units collected from the .inp file into rows of the Units table and
        /// links VarList entries to them. It runs in two passes. The first pass rejects the whole
        /// run if any inconsistent custom unit is already used in VarList. The second pass inserts
        /// each custom unit listed in ConfigUtils.m_dicCustomUnitsUsedByAPEOVarList, skipping
        /// inconsistent ones with an information message sent through the callback agent. After any
        /// insert it updates the "Units" timestamp, reloads units into the project info and sets
        /// UnitRow/UnitCol on the matching VarList rows.
        /// </summary>
        public static string ProcessCustmUnitsUsedByAPEOVarList(ref AOLUtils.ICallBackAgent xCallBackAgentObject)
        {
            string sRslt = "";
            try
            {
                // With nothing collected there is nothing to check or insert, so the method
                // returns success.
                if (m_dicPhysicalTypeUDicSimCustomUnits.Count == 0)
                {
                    goto exitpt;
                }

                AOLUtils.UnitsGroup theUnitsGroup = AOLUtils.AppContentBase.m_TheStaticProjInfo.theUnitsGroup;
                string cmd;
                // These one-element arrays carry only the "Units" timestamp index to
                // UpdateTimeStamps once rows have been added.
                short[] lstTSIdx = new short[1];
                double[] lstTS = new double[1];
                lstTSIdx[0] = AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Units");
                string sUnitTypeID;
                string sCustomUnitUnderProcess;
                string sKey;
                bool bChanged = false;
                AOLUtils.SimCustomUnits theCurrSimCustomUnits;

                List<string> lstUnitTypeId = new List<string>();
                List<string> lstCustomUOMUnderProcess = new List<string>();

                List<string> lstMsg = new List<string>();
                string sTemp;
                // First pass: an inconsistent multiplier or offset is only an error if VarList
                // already has rows using that unit. Messages for all such units are gathered
                // before failing, so one error lists them all.
                foreach (Dictionary<string, AOLUtils.SimCustomUnits> dic in m_dicPhysicalTypeUDicSimCustomUnits.Values)
                {
                    foreach (AOLUtils.SimCustomUnits itm in dic.Values)
                    {
                        if (itm.MultiplierInSimInconsistentWithAOL ||
                            itm.OffsetInSimInconsistentWithAOL)
                        {
                            sRslt = theUnitsGroup.GetUTIDBySysUTName(itm.PhysicalType, out int iUTID);
                            if (sRslt != "")
                            {
                                goto exitpt;
                            }
                            // VarList stores the unit type by display name, so the physical type
                            // is mapped to its ID and then to its DisplayName before counting
                            // rows.
                            string sUnitTypeTemp = theUnitsGroup.dicUnitType[iUTID.ToString()].DisplayName;
                            cmd = "SELECT COUNT(*) As MyCount FROM VarList WHERE UnitsType='" + EscapeSqlText(sUnitTypeTemp) + "' AND Units='" + EscapeSqlText(itm.CustomUnit) + "'";
                            sRslt = AOLUtils.SQLDBUtils.CountRs(AOLUtils.ConfigUtils.m_cnVarList, cmd, out int iCnt);
                            if (sRslt != "")
                            {
                                goto exitpt;
                            }
                            if (iCnt > 0)
                            {
                                lstMsg.Add(string.Format(AOLLocalization.Properties.Resources.MultiplierAndOrOffsetForCustomUnitsPhysicalTypeUOMDefinedInSimulatorIsInconsistentWithThoBBB, itm.PhysicalType, itm.CustomUnit));
                            }
                        }
                    }
                }
                // Any message here stops the method before any insert, so the Units table is left
                // unchanged.
                if (lstMsg.Count > 0)
                {
                    sRslt = AOLLocalization.Properties.Resources.InconsistentCustomUOMEncountered + ":\r\n" + string.Join("\r\n", lstMsg);
                    goto exitpt;
                }

                if (AOLUtils.ConfigUtils.m_dicCustomUnitsUsedByAPEOVarList.Count == 0)
                {
                    goto exitpt;
                }

                // Second pass over the custom units recorded for VarList. The dictionary key
                // starts with the unit type ID and the value holds the custom unit name.
                foreach (string sLoopKey in AOLUtils.ConfigUtils.m_dicCustomUnitsUsedByAPEOVarList.Keys)
                {

                    string sCustomUOM = AOLUtils.ConfigUtils.m_dicCustomUnitsUsedByAPEOVarList[sLoopKey];
                    // The text before the first "_" is the unit type ID; for example, a key
                    // "12_abc" gives "12". That ID is also used as the TypeID value in the insert
                    // and is later parsed as an int.
                    sUnitTypeID = AOLUtils.StringUtils.GetFirstWord(sLoopKey, "_");
                    sKey = theUnitsGroup.dicUnitType[sUnitTypeID].Name.GetStringValue().ToUpper();
                    // The physical type of the VarList unit must have been read from the .inp
                    // file, and the unit itself must be present under that type. Otherwise the
                    // method stops with a plain-text error.
                    if (!m_dicPhysicalTypeUDicSimCustomUnits.ContainsKey(sKey))
                    {
                        sRslt = "m_dicPhysicalTypeUDicSimCustomUnits does not contain key (" + sKey + ")." ;
                        goto exitpt;
                    }
                    sCustomUnitUnderProcess = sCustomUOM.ToUpper();
                    if (!m_dicPhysicalTypeUDicSimCustomUnits[sKey].ContainsKey(sCustomUnitUnderProcess))
                    {
                        sRslt = "Custom UOM (" + sCustomUnitUnderProcess + ") is not recognized.";
                        goto exitpt;
                    }

                    theCurrSimCustomUnits = m_dicPhysicalTypeUDicSimCustomUnits[sKey][sCustomUnitUnderProcess];
                    // An inconsistent unit that reached this pass is not inserted. The user is
                    // told through the callback agent and the loop moves on, so a unit with both
                    // problems reports only the multiplier.
                    if (theCurrSimCustomUnits.MultiplierInSimInconsistentWithAOL)
                    {
                        AOLUtils.CallBackAgent.SendMessageBack(xCallBackAgentObject,
                            string.Format(AOLLocalization.Properties.Resources.InformationMultiplierDefinedInSimulatorIsInconsistentWithThatInAspenOnLinePhysicalTypeUOM,
                            theCurrSimCustomUnits.PhysicalType, theCurrSimCustomUnits.CustomUnit));
                        continue;
                    }
                    else if (theCurrSimCustomUnits.OffsetInSimInconsistentWithAOL)
                    {
                        AOLUtils.CallBackAgent.SendMessageBack(xCallBackAgentObject,
                            string.Format(AOLLocalization.Properties.Resources.InformationOffsetDefinedInSimulatorIsInconsistentWithThatInAspenOnLinePhysicalTypeUOM,
                            theCurrSimCustomUnits.PhysicalType, theCurrSimCustomUnits.CustomUnit));
                        continue;

                    }
                    // bChanged records that at least one row was inserted, which gates the
                    // timestamp update, the reload and the VarList update below.
                    bChanged = true;
                    sTemp = EscapeSqlText(theCurrSimCustomUnits.CustomUnit);
                    // The new row holds the AOL-side multiplier and offset, is marked non-base and
                    // user-entered, and reuses the same name for the HYSYS, ACM and EDR name
                    // columns. Replace(",", ".") keeps the decimal point a dot when the current
                    // culture writes 1,5 for 1.5.
                    cmd = "INSERT INTO Units (Name, TypeID, Factor, Offset, IsBaseUnits,NameUserEntered, FactorUserEntered, OffsetUserEntered,UsedInAPlus,NameInHYSYS,NameInACM,NameInEDR)  "
                    + "VALUES ('" + sTemp + "', " + sUnitTypeID + ", " + theCurrSimCustomUnits.MultiplierInAOL.ToString().Replace(",", ".")
                    + ", " + theCurrSimCustomUnits.OffsetInAOL.ToString().Replace(",", ".") + ", 0, 1, 1, 1, 1,'" + sTemp + "','" + sTemp + "','" + sTemp + "')";
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sRslt = AOLUtils.SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), cmd);
                    }
                    if (sRslt != "")
                    {
                        goto exitpt;
                    }
                    // The type ID and original-case unit name are kept in step so the final loop
                    // can update VarList for exactly the inserted units.
                    lstUnitTypeId.Add(sUnitTypeID);
                    lstCustomUOMUnderProcess.Add(sCustomUOM);
                }
                if (!bChanged)
                {
                    goto exitpt;
                }
                // Timestamps are updated only after all inserts succeeded. If an insert fails, the
                // method returns with the earlier rows already in the table.
                sRslt = UpdateTimeStamps(ref lstTSIdx, ref lstTS);
                if (sRslt != "")
                {
                    goto exitpt;
                }
                // The units are reloaded so that the units group knows the new rows. The group
                // reference is then read again from the static project info before the new units
                // are looked up.
                sRslt = ConfigDLLAppContent.RefreshUnitsInProjInfo();
                if (sRslt.Length > 0)
                {
                    goto exitpt;
                }
                theUnitsGroup = AOLUtils.AppContentBase.m_TheStaticProjInfo.theUnitsGroup;
                List<string> lstCol = new List<string>();
                List<string> lstCmds = new List<string>();
                // For each inserted unit its index is found among Aspen Plus units of that type.
                // VarList rows with that unit type display name and unit name get UnitRow set to
                // the type ID and UnitCol set to that index.
                for (int i = 0; i < lstUnitTypeId.Count; i++)
                {
                    int iUnitTypeID = int.Parse(lstUnitTypeId[i]);
                    sRslt = theUnitsGroup.GetUIDByNameByAppType(AOLUtils.UOMPurposeEnum.Unit, AOLUtils.AOLAppTypeEnum.APLUS, iUnitTypeID, lstCustomUOMUnderProcess[i], out string sIndex);
                    if (sRslt != "")
                    {
                        goto exitpt;
                    }
                    string sUTValue = theUnitsGroup.dicUnitType[lstUnitTypeId[i]].DisplayName;
                    lstCol.Add(sIndex);
                    lstCmds.Add("UPDATE VarList SET UnitRow=" + lstUnitTypeId[i] + ", UnitCol=" + sIndex + " WHERE UnitsType='" + EscapeSqlText(sUTValue) + "' AND Units='" + EscapeSqlText(lstCustomUOMUnderProcess[i]) + "'");
                }
                // All UPDATE statements go to the VarList connection in one call, and its result
                // becomes the method's result.
                sRslt = AOLUtils.SQLDBUtils.ExecuteCommands(AOLUtils.ConfigUtils.m_cnVarList, lstCmds.ToArray());
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt != "")
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Resets journal settings for one model through SQLDBUtils.DefaultJournals after a
        /// password check. It then stamps the Models_JouInit, Models_JournalLevel and Journals
        /// timestamps with the current time.
        /// </summary>
        public static string DefaultJournals(string sPwIn, string sMID)
        {
            string sRslt = "";
            try
            {
                // The supplied password must match m_PwOnServer exactly, case included, or nothing
                // is changed and the localized InvalidPassword text is returned.
                if (!sPwIn.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.InvalidPassword);
                    goto exitpt;
                }
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRslt = AOLUtils.SQLDBUtils.DefaultJournals(ConfigDLLAppContent.GetCfgDBCn(), sMID);
                }
                // The three timestamps are written after the call returns, under the same table
                // names that ClearJournals stamps.
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Models_JouInit"), DateTime.Now.ToOADate());
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Models_JournalLevel"), DateTime.Now.ToOADate());
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Journals"), DateTime.Now.ToOADate());
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Blanks the journal settings for one model. It sets JouInit to empty and JournalLevel to
        /// 0 in Models, empties Case1, Case2 and FullCase in Journals, and then stamps the three
        /// journal timestamps.
        /// </summary>
        public static string ClearJournals(string sPwIn, int iMID)
        {
            string sRslt = "";
            try
            {
                if (!sPwIn.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.InvalidPassword);
                    goto exitpt;
                }
                string cmd;
                string sMID = iMID.ToString();
                // iMID is an int, so its text form is put into the WHERE clause without quotes.
                cmd = "UPDATE Models SET JouInit = '', JournalLevel = 0 WHERE MID=" + sMID;
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRslt = AOLUtils.SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), cmd);
                }
                if (sRslt.Length > 0)
                {
                    goto exitpt;
                }
                // The Journals update runs only if the Models update succeeded; a failure here
                // leaves the Models change in place.
                cmd = "UPDATE Journals Set Case1 = '', Case2 = '', FullCase = '' WHERE MID=" + sMID;
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRslt = AOLUtils.SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), cmd);
                }
                if (sRslt.Length > 0)
                {
                    goto exitpt;
                }
                // Timestamps are stamped only when both updates succeeded.
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Models_JouInit"), DateTime.Now.ToOADate());
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Models_JournalLevel"), DateTime.Now.ToOADate());
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Journals"), DateTime.Now.ToOADate());
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Clears the configuration tables for a project. It resets the configuration timestamps
        /// before and after the clear, and for version "11.1" it then adds the signal tags.
        /// </summary>
        public static string ClearConfig(string sVer, string sProjectName)
        {
            string sRslt = "";
            try
            {
                DateTime dtCurrDateTime = System.DateTime.Now;
                // The timestamps are reset before the clear and again after it succeeds, so the
                // recorded times are at or after the moment the tables were emptied.
                AOLUtils.AOLSystemHelper.ResetCfgTimeStamp(dtCurrDateTime.ToOADate());
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRslt = AOLUtils.SQLDBUtils.ClearConfigTables(ConfigDLLAppContent.GetCfgDBCn(), sProjectName);
                }
                if (sRslt.Length > 0)
                {
                    goto exitpt;
                }
                dtCurrDateTime = DateTime.Now;
                AOLUtils.AOLSystemHelper.ResetCfgTimeStamp(dtCurrDateTime.ToOADate());
                // The version match ignores case. A null sVer throws and is returned as an error
                // after the tables have already been cleared.
                if (sVer.Equals("11.1", StringComparison.InvariantCultureIgnoreCase))
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sRslt = AOLUtils.SQLDBUtils.AddSignalTags(ConfigDLLAppContent.GetCfgDBCn());
                    }
                    if (sRslt != "")
                    {
                        goto exitpt;
                    }
                }

            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Runs one caller-supplied non-query command on the config database. When bSetTS is true
        /// it then passes the caller's index and timestamp arrays by ref to UpdateTimeStamps.
        /// </summary>
        public static string ExecuteCommand(string sCommand, bool bSetTS, ref short[] arrIndex, ref double[] arrTimeStamp)
        {
            string sRslt = "";
            try
            {
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRslt = AOLUtils.SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), sCommand);
                }
                if (sRslt.Length > 0)
                {
                    goto exitpt;
                }
                // Timestamps are updated only after the command succeeded; with bSetTS false the
                // arrays are not touched.
                if (bSetTS)
                {
                    sRslt = UpdateTimeStamps(ref arrIndex, ref arrTimeStamp);
                }
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Moves a file between two folder trees after the password check, delegating the path
        /// building and move to FileFolderUtils.MoveFile.
        /// </summary>
        public static string MoveFile(string sPw,
            string sSrcTop, string sDesTop, string sSrcDir, string sDesDir, string sSrcFileName, string sDesFileName)
        {
            string sRslt = "";
            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.InvalidPassword);
                    goto exitpt;
                }
                sRslt = AOLUtils.FileFolderUtils.MoveFile(sSrcTop, sDesTop, sSrcDir, sDesDir, sSrcFileName, sDesFileName);
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Copies one file with no password check. bOverride is passed to File.Copy as its
        /// overwrite flag.
        /// </summary>
        public static string CopyFile(
            string sSrcFilePathName, string sDesFilePathName, bool bOverride)
        {
            string sRslt = "";
            try
            {
                // With bOverride false and an existing destination, File.Copy throws, and the
                // exception text is returned as the error.
                System.IO.File.Copy(sSrcFilePathName, sDesFilePathName, bOverride);
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Reports whether a folder exists under sTopDir. bExist stays false when the password
        /// check fails or an exception occurs, so callers should read the returned text before
        /// trusting bExist.
        /// </summary>
        public static string FolderExists(string sPw, string sTopDir, string sFolderName, out bool bExist)
        {
            string sRslt = "";
            bExist = false;
            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.InvalidPassword);
                    goto exitpt;
                }
                string sDir;
                // An empty folder name means the top directory itself is checked; a null name
                // throws and becomes the error result.
                if (sFolderName.Length == 0)
                {
                    sDir = sTopDir;
                }
                else
                {
                    sDir = System.IO.Path.Combine(sTopDir, sFolderName);
                }
                bExist = System.IO.Directory.Exists(sDir);
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Reports whether a file exists under sTopDir after the password check. bExist is false on
        /// any error path.
        /// </summary>
        public static string FileExists(string sPw, string sTopDir, string sFileName, out bool bExist)
        {
            string sRslt = "";
            bExist = false;
            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.InvalidPassword);
                    goto exitpt;
                }
                // Path.Combine returns sFileName unchanged when it is already a rooted path, so a
                // full path is checked as given.
                string sDir = System.IO.Path.Combine(sTopDir, sFileName);
                bExist = System.IO.File.Exists(sDir);
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Creates a folder under sTopDir after the password check; an empty folder name targets
        /// sTopDir itself.
        /// </summary>
        public static string CreateFolder(string sPw, string sTopDir, string sFolderName)
        {
            string sRslt = "";
            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.InvalidPassword);
                    goto exitpt;
                }
                string sDir;
                if (sFolderName.Length == 0)
                {
                    sDir = sTopDir;
                }
                else
                {
                    sDir = System.IO.Path.Combine(sTopDir, sFolderName);
                }
                // The folder is created only when it is missing, so calling this for an existing
                // folder is not an error.
                if (!System.IO.Directory.Exists(sDir))
                {
                    System.IO.Directory.CreateDirectory(sDir);
                }
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Appends one row to the ChangeLogs table and keeps the table near the size read from
        /// Setup.ChangeLogSize. m_ChangeLogSize of 0 turns logging off. A value of -1 means the
        /// size has not been loaded yet, so it is read once and cached.
        /// </summary>
        public static string LogChange(string sUserName, string sPCName, string AppName, string sMsg)
        {
            string sRslt = "";
            string cmd;
            double dtCurr;
            object objTemp = DBNull.Value;
            dtCurr = System.DateTime.Now.ToOADate();
            try
            {
                // With logging off the method returns success without touching the database.
                if (m_ChangeLogSize == 0)
                {
                    goto exitpt;
                }
                if (m_ChangeLogSize == -1)
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sRslt = AOLUtils.SQLDBUtils.GetConfigInfo(ConfigDLLAppContent.GetCfgDBCn(), "SELECT ChangeLogSize FROM Setup", out objTemp);
                    }
                    if (sRslt.Length > 0)
                    {
                        goto exitpt;
                    }
                    // A NULL ChangeLogSize leaves the cache at -1 and writes nothing, so Setup is
                    // queried again on the next call.
                    if (objTemp == DBNull.Value)
                    {
                        goto exitpt;
                    }
                    // The value is cast straight to int; a column of another numeric type throws
                    // and is returned as the error.
                    m_ChangeLogSize = (int)objTemp;
                }

                int iRstCnt;
                // Rows are trimmed only once the count exceeds the limit by more than 200, and
                // then back down to the limit. With a limit of 1000 and 1201 rows, the 201 oldest
                // by Time are deleted before the new row is added; at 1200 rows nothing is
                // deleted.
                int iMax1 = m_ChangeLogSize;
                int iMax2 = iMax1 + 200;
                int iNumDel;
                cmd = "SELECT COUNT(*) As MyCount FROM ChangeLogs";
                sRslt = AOLUtils.SQLDBUtils.CountRs(ConfigDLLAppContent.GetCfgDBCn(), cmd, out iRstCnt);
                if (sRslt.Length > 0)
                {
                    goto exitpt;
                }
                if (iRstCnt > iMax2)
                {
                    iNumDel = iRstCnt - iMax1;
                    if (iNumDel > 0)
                    {
                        cmd = "DELETE FROM ChangeLogs WHERE ID IN (SELECT TOP " + iNumDel.ToString() + " ID FROM ChangeLogs ORDER BY Time)";
                        sRslt = AOLUtils.SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), cmd);
                        if (sRslt.Length > 0)
                        {
                            goto exitpt;
                        }
                    }
                }
                // The message is written as an N'' literal to keep Unicode text, with embedded
                // single quotes doubled.
                string sChange = sMsg.Replace("'", "''");
                // The time is stored as an OLE Automation date number made by DecimalToString, and
                // the other three text fields go through EscapeSqlText.
                cmd = "INSERT INTO ChangeLogs ([Time], [User], [PCName], [Program], [Change]) VALUES ("
                    + AOLUtils.StringUtils.DecimalToString(dtCurr) + ", '" + EscapeSqlText(sUserName) + "', '" + EscapeSqlText(sPCName) + "', '" + EscapeSqlText(AppName) + "', N'" + sChange + "')";
                sRslt = AOLUtils.SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), cmd);
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            exitpt:
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }

        /// <summary>
        /// Resets the read-supplement settings of one model. It sets ReadSuppInput to 3 in Models
        /// and puts fixed default script file names into Case1/Case2 of the Read, ParamRead and
        /// VCRead rows of ReadSupScripts. It then stamps the Models_ReadSuppInput and
        /// ReadSupScripts timestamps.
        /// </summary>
        public static string DefaultReadSupScripts(string sPw, int iMID)
        {
            string sRslt = "";
            List<string> cmds = null;
            try
            {
                if (!sPw.Equals(m_PwOnServer, StringComparison.InvariantCulture))
                {
                    sRslt = string.Format(AOLLocalization.Properties.Resources.InvalidPassword);
                    goto exitpt;
                }
                string sScriptName;
                string sCase1;
                string sCase2;
                string sMID = iMID.ToString();
                string sTable;
                cmds = new List<string>();
                // The commands are built first and run in order below. Each later command runs
                // only if the earlier ones succeeded, and nothing is rolled back on failure.
                cmds.Add("UPDATE Models SET ReadSuppInput = 3 WHERE MID=" + sMID);
                sTable = "ReadSupScripts";

                // Each script row is updated by name and model ID. A script name with no row for
                // this MID updates nothing and is not treated as an error.
                sScriptName = "Read";
                sCase1 = "rec_plant.ebs";
                sCase2 = "opt_plant.ebs";
                cmds.Add("UPDATE " + sTable + " Set Case1 = '" + sCase1 + "', Case2 = '" + sCase2 + "'  WHERE Name = '" + sScriptName + "' AND MID=" + sMID);

                sScriptName = "ParamRead";
                sCase1 = "rec_param.ebs";
                sCase2 = "opt_param.ebs";
                cmds.Add("UPDATE " + sTable + " Set Case1 = '" + sCase1 + "', Case2 = '" + sCase2 + "'  WHERE Name = '" + sScriptName + "' AND MID=" + sMID);

                sScriptName = "VCRead";
                sCase1 = "rec_vc.ebs";
                sCase2 = "opt_vc.ebs";
                cmds.Add("UPDATE " + sTable + " Set Case1 = '" + sCase1 + "', Case2 = '" + sCase2 + "'  WHERE Name = '" + sScriptName + "' AND MID=" + sMID);
                // The lock is taken per command, so other config-database calls can run between
                // these updates.
                for (int i = 0; i < cmds.Count; i++)
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sRslt = AOLUtils.SQLDBUtils.ExecuteNonQuery(ConfigDLLAppContent.GetCfgDBCn(), cmds[i]);
                    }
                    if (sRslt.Length > 0)
                    {
                        goto exitpt;
                    }
                }

                // Timestamps are set only after all four updates succeed.
                string sTimeStampIndex;
                sTimeStampIndex = "Models_ReadSuppInput";
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex(sTimeStampIndex), DateTime.Now.ToOADate());
                sTimeStampIndex = "ReadSupScripts";
                AOLUtils.AOLSystemHelper.SetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex(sTimeStampIndex), DateTime.Now.ToOADate());
            }
            catch (Exception ex)
            {
                sRslt = ex.Message + "\r\n" + ex.StackTrace;
            }
            // The exitpt label sits after the catch, so the command list is released on success,
            // on a password failure, on a failed update and after an exception.
            exitpt:
            AOLUtils.ArrayUtils.NullAStringList(ref cmds);
            if (sRslt.Length > 0)
            {
                sRslt = sRslt + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRslt;
        }
    }
}

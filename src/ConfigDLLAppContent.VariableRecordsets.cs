/*
 * Loads the Variables table of the configuration database for client views, fetching only the
 * columns whose change timestamps are newer than the caller's copies. Each method compares
 * per-column timestamps held by the caller in a ref array against the server's configuration
 * timestamps, marks slots that need a refresh, and builds a SELECT from those slots. On success,
 * it writes the query start time back into the refreshed slots, so the next call skips unchanged
 * data. GetVarList and GetVarGSpec return a DataTable, while GetRSForAVariablesView writes the
 * result to a text file and reads it back as a string. Every method returns an empty string on
 * success, or an error text ending in the routine name, and releases any tables it produced when
 * it fails.
 */
using AOLUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Returns an empty string on success and an error text otherwise. If no timestamp slot is
        /// stale, rs stays null and no query runs, so a null rs with an empty return means the
        /// caller's cached list is still current. TimeStamp must hold at least 7 entries, one per
        /// slot of bNeedRefresh.
        /// </summary>
        public static string GetVarList(string sPw, out DataTable rs, ref double[] TimeStamp)
        {
            string getVarListRet = string.Empty;
            // The slot layout is 0 for an added variable, 1 for a deleted one, 2 for Name, 3 for
            // Description, 4 for VariableType, 5 for MID and 6 for XID. The same index is used in
            // TimeStamp.
            bool[] bNeedRefresh = new bool[7];

            rs = null;
            try
            {
                // A slot is stale when the caller's stamp is older than the server's stamp for
                // that key. A caller starting with all zeros therefore refreshes everything on its
                // first call.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                {
                    bNeedRefresh[0] = true;
                }

                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                {
                    bNeedRefresh[1] = true;
                }

                // An added variable needs every column, so slots 2 to 6 are all forced on, and the
                // per-column checks are skipped.
                if (bNeedRefresh[0])
                {
                    for (int i = 2; i < bNeedRefresh.Length; i++)
                    {
                        bNeedRefresh[i] = true;
                    }
                }
                else
                {
                    // A name change also refreshes MID and the last slot (XID). The result is
                    // ordered by ModelName then Name, so the rows around a renamed variable may
                    // move.
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        bNeedRefresh[2] = true;
                        bNeedRefresh[5] = true;
                        bNeedRefresh[bNeedRefresh.GetUpperBound(0)] = true;
                    }

                    // Slot 1 (deleted) adds no column of its own. When it is the only stale slot,
                    // the query returns just VarID, which is enough for the caller to see which
                    // rows remain.
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Description")))
                    {
                        bNeedRefresh[3] = true;
                    }

                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                    {
                        bNeedRefresh[4] = true;
                    }

                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                    {
                        bNeedRefresh[5] = true;
                    }

                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_XID")))
                    {
                        bNeedRefresh[6] = true;
                    }
                }

                // The scan stops at the first stale slot, since one is enough to require a query.
                bool bNone = true;
                for (int i = 0; i < bNeedRefresh.Length; i++)
                {
                    if (bNeedRefresh[i])
                    {
                        bNone = false;
                        break;
                    }
                }

                if (bNone) //No need to iterate thru the database.
                {
                    goto Label_GetVarList_Exit;
                }

                // VarID is always selected so the caller can match the returned rows to its cached
                // rows. Each stale slot then appends its columns. For example, with only slot 3
                // stale the query becomes "SELECT VarID, Variables.Description,
                // Variables.DescriptionUserEntered FROM ...".
                string cliSql = "SELECT VarID";
                
                if (bNeedRefresh[2])
                {
                    cliSql += ", Name, NameUserEntered";
                }

                if (bNeedRefresh[3])
                {
                    cliSql += ", Variables.Description, Variables.DescriptionUserEntered";
                }

                if (bNeedRefresh[4])
                {
                    cliSql += ", VariableType";
                }

                if (bNeedRefresh[5])
                {
                    cliSql += ", Variables.MID";
                }

                if (bNeedRefresh[6])
                {
                    cliSql += ", XID";
                }

                // The join with Models supplies ModelName for the ordering. Description and MID
                // are qualified with the Variables table in the column list above.
                cliSql += " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";

                // The time is taken before the query and stored in the refreshed slots afterwards.
                // A change committed while the query runs gets a server stamp later than eNow, so
                // the next call still sees it as stale.
                double eNow = DateTime.Now.ToOADate();
                // The lock lets only one thread at a time run a query through the connection
                // returned by GetCfgDBCn.
                lock (m_cnCfgDBSQLLockObject)
                {
                    getVarListRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), cliSql, out rs);
                }

                // If the query fails, the exit runs before the stamps are updated. Every slot
                // stays stale, so the next call retries the same columns.
                if (getVarListRet.Length > 0)
                {
                    goto Label_GetVarList_Exit;
                }

                // Only stale slots get the new time. Slots that were not queried keep their older
                // stamps, so the caller's data for them is still judged by the old values.
                for (int i = 0; i < bNeedRefresh.Length; i++)
                {
                    if (bNeedRefresh[i])
                    {
                        TimeStamp[i] = eNow;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception becomes the error text, including its stack trace. The shared exit
                // below then treats it like any other failure.
                getVarListRet = exc.Message + "\r\n" + exc.StackTrace;
            }

        // Every exit path comes here. On error, the table is cleared, disposed and nulled, so the
        // caller never receives a partial result.
        Label_GetVarList_Exit:
            if (getVarListRet.Length > 0)
            {
                if (rs != null)
                {
                    rs.Clear(); rs.Dispose(); rs = null;
                }

                // The class and method signature are appended, so the caller can tell which
                // routine produced the message.
                getVarListRet += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return getVarListRet;
        }


        /// <summary>
        /// Builds the data for a Variables grid whose columns are named by lstFieldName, and also
        /// refreshes the custom units, tags and models lists. It exports the selected columns to
        /// Variables.txt in sClientFolder and returns that file's text in sVariableTexts.
        /// arrTimeStamp slot 2+i belongs to lstFieldName[i], so it needs at least
        /// lstFieldName.Count+2 entries. When iFirstUOMIndex is 0 or more, it is the position in
        /// lstFieldName of the first of three consecutive unit-related fields.
        /// </summary>
        public static string GetRSForAVariablesView(string sPw, int iFirstUOMIndex, bool bHasTagReference, bool bHasOrder, Int16 iOrder, List<string> lstFieldName, ref double[] arrTimeStamp, out string sVariableTexts, ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels, string sClientFolder)
        {
            string getRet = string.Empty;
            // There is one refresh flag per caller timestamp, so the flag layout follows the
            // caller's array length.
            bool[] bNeedRefresh = new bool[arrTimeStamp.Count()];

            rsUnits = null;
            rsTags = null;
            rsModels = null;
            sVariableTexts = "";
            try
            {
                // This metadata tells the code which fields have a companion "UserEntered" column.
                // The indexer throws if "VARIABLES" or an upper-cased field name is missing, and
                // the catch below turns that into the returned error text.
                AOLTableInfo aolTableInfo = AOLSystemHelper.dicAOLTableInfo["VARIABLES"];

                bool bHasModifiedUOM = false;
                // The custom units list is loaded only when the view shows unit fields. A negative
                // iFirstUOMIndex leaves rsUnits null and bHasModifiedUOM false.
                if (iFirstUOMIndex >= 0)
                {
                    getRet = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                    if (getRet.Length > 0)
                    {
                        goto Label_GetRS_Exit;
                    }

                    // bHasModifiedUOM only records whether GetCustomUnits returned a table. It is
                    // used later to decide whether a units-based sort order must be re-exported.
                    if (rsUnits == null)
                    {
                        bHasModifiedUOM = false;
                    }
                    else
                    {
                        bHasModifiedUOM = true;
                    }
                }

                bool bHasModifiedTag = false;
                // The tag list is fetched only for views that reference tags. bHasModifiedTag
                // likewise records whether a table came back.
                if (bHasTagReference)
                {
                    getRet = GetTagList(sPw, out rsTags, ref TagTS);
                    if (getRet.Length > 0)
                    {
                        goto Label_GetRS_Exit;
                    }

                    if (rsTags == null)
                    {
                        bHasModifiedTag = false;
                    }
                    else
                    {
                        bHasModifiedTag = true;
                    }
                }

                bool bHasXID;
                // The models list is always fetched, since a MID ordering can depend on it.
                // bHasXID is true when a models table was returned.
                getRet = GetModelList(sPw, out rsModels, ref ModelTS);
                if (getRet.Length > 0)
                {
                    goto Label_GetRS_Exit;
                }

                if (rsModels == null)
                {
                    bHasXID = false;
                }
                else
                {
                    bHasXID = true;
                }

                // Slots 0 (added) and 1 (deleted) are checked as in GetVarList. An added variable
                // then forces every slot from 2 to the end.
                if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                {
                    bNeedRefresh[0] = true;
                }

                if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                {
                    bNeedRefresh[1] = true;
                }

                if (bNeedRefresh[0])
                {
                    for (int i = 2; i < bNeedRefresh.Length; i++)
                    {
                        bNeedRefresh[i] = true;
                    }
                }
                else
                {
                    // Each field's server stamp key is "Variables_" plus its name. For example, if
                    // lstFieldName[1] is "Description", arrTimeStamp[3] is compared with the stamp
                    // for "Variables_Description".
                    for (int i = 0; i < lstFieldName.Count; i++)
                    {
                        if (arrTimeStamp[2 + i] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_" + lstFieldName[i])))
                        {
                            bNeedRefresh[2 + i] = true;
                        }
                    }

                    // A stale first field (slot 2) also forces the last slot, which the SELECT
                    // below turns into the MID column.
                    if (bNeedRefresh[2])
                    {
                        bNeedRefresh[bNeedRefresh.Length - 1] = true;
                    }

                    // A stale first unit field forces the two fields after it. For example, with
                    // iFirstUOMIndex = 3, a stale slot 5 also sets slots 6 and 7.
                    if (iFirstUOMIndex >= 0 && bNeedRefresh[2 + iFirstUOMIndex])
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            bNeedRefresh[2 + iFirstUOMIndex + 1 + i] = true;
                        }
                    }
                }

                bool bNone = true;
                for (int i = 0; i < bNeedRefresh.Length; i++)
                {
                    if (bNeedRefresh[i])
                    {
                        bNone = false;
                        break;
                    }
                }

                // This is true when the sort order is one of the three unit fields. It reads
                // lstFieldName[iFirstUOMIndex] through lstFieldName[iFirstUOMIndex+2], so those
                // entries must exist.
                bool bHasVarUnitsType = false;
                if (iFirstUOMIndex >= 0)
                {
                    for (int i = iFirstUOMIndex; i < iFirstUOMIndex + 3; i++)
                    {
                        if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", lstFieldName[i]))
                        {
                            bHasVarUnitsType = true;
                            break;
                        }
                    }
                }

                // This is true when the sort order is a field listed in
                // VarTableView.m_hsTagFieldName.
                bool bHasTag = false;
                for (int i = 0; i < lstFieldName.Count; i++)
                {
                    if (VarTableView.m_hsTagFieldName.Contains(lstFieldName[i]) && iOrder == AOLSystemHelper.GetOrderIndex("Variables", lstFieldName[i]))
                    {
                        bHasTag = true;
                        break;
                    }
                }

                // The export is skipped only when an order is given, no slot is stale, and no
                // refreshed list affects the active ordering. For example, ordering by a unit
                // field after GetCustomUnits returned a table still re-exports, because the row
                // order can change even when no variable changed. That export holds only VarID,
                // since no field is flagged. When no order is given, the export always runs.
                if (bHasOrder && bNone && ((!bHasModifiedUOM || !bHasVarUnitsType) && (!bHasModifiedTag || !bHasTag) && (!bHasXID || iOrder != AOLSystemHelper.GetOrderIndex("Variables", "MID"))))
                {
                    goto Label_GetRS_Exit;
                }

                // The header list grows in step with the column list, and each name is wrapped in
                // double quotes. Its entries must stay in the same order as the selected columns,
                // because it becomes the file's header line.
                string sVarFieldNames = "SELECT [VarID]";
                List<string> lstHeader = new List<string>();
                lstHeader.Add(StringUtils.AddDoubleQuoteToLeftAndRight("VarID"));
                // The loop stops before the last field name. The last slot is handled separately
                // below as the MID column.
                for (int i = 0; i < lstFieldName.Count - 1; i++)
                {
                    if (bNeedRefresh[2 + i])
                    {
                        // A field with a user-entered flag is exported together with its
                        // "UserEntered" companion column, and both names are added to the header.
                        if (aolTableInfo.dicAOLFieldInfo[lstFieldName[i].ToUpper()].HasUserEnteredFlag)
                        {
                            // Description is qualified with the Variables table only when ordering
                            // by MID. The other user-entered fields are always qualified with the
                            // Variables table.
                            if (lstFieldName[i] == "Description" && iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                            {
                                sVarFieldNames += ", " + "Variables.Description, Variables.DescriptionUserEntered";
                                lstHeader.Add(StringUtils.AddDoubleQuoteToLeftAndRight("Description"));
                                lstHeader.Add(StringUtils.AddDoubleQuoteToLeftAndRight("DescriptionUserEntered"));
                            }
                            else
                            {
                                sVarFieldNames += ", " + "Variables." + lstFieldName[i] + ", " + "Variables." + lstFieldName[i] + "UserEntered";
                                lstHeader.Add(StringUtils.AddDoubleQuoteToLeftAndRight(lstFieldName[i]));
                                lstHeader.Add(StringUtils.AddDoubleQuoteToLeftAndRight(lstFieldName[i] + "UserEntered"));
                            }
                        }
                        else
                        {
                            // A field without a companion is added by its bare name. This relies
                            // on the FROM clause chosen below not making that name ambiguous.
                            sVarFieldNames += ", " + lstFieldName[i];
                            lstHeader.Add(StringUtils.AddDoubleQuoteToLeftAndRight(lstFieldName[i]));
                        }
                    }
                }

                // The MID column is qualified when ordering by MID, because that FROM clause joins
                // Models.
                if (bNeedRefresh[bNeedRefresh.Length - 1])
                {
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        sVarFieldNames += ", " + "Variables.MID";
                    }
                    else
                    {
                        sVarFieldNames += ", " + "MID";
                    }
                    lstHeader.Add(StringUtils.AddDoubleQuoteToLeftAndRight("MID"));
                }

                // The FROM and ORDER BY tail is taken from the first listed field whose order
                // index equals iOrder. The loop breaks on that match.
                string sTemp = string.Empty;
                bool bProcessed = false;
                for (int i = 0; i < lstFieldName.Count; i++)
                {
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", lstFieldName[i]))
                    {
                        if (lstFieldName[i] == "VarUnitsType")
                        {
                            // Ordering by VarUnitsType sorts by PhysicalTypeDisplayName instead of
                            // the unit type column itself.
                            sTemp = " FROM [BBBBB].[dbo].[Variables] ORDER BY PhysicalTypeDisplayName";
                            bProcessed = true;
                            break;
                        }
                        else if (lstFieldName[i] == "VariableUnits")
                        {
                            // The inner join requires a Units row that matches both the unit ID
                            // and the type, so variables with no such unit are left out of the
                            // export. Rows are sorted by unit name.
                            sTemp = " FROM [BBBBB].[dbo].[Variables] INNER JOIN ([BBBBB].[dbo].[Units] INNER JOIN [BBBBB].[dbo].[UnitsTypes] ON Units.TypeID = UnitsTypes.ID) ON Variables.VariableUnits = Units.UID  AND Variables.VarUnitsType = Units.TypeID ORDER BY Units.Name";
                            bProcessed = true;
                            break;
                        }
                        else if (lstFieldName[i] == "MID")
                        {
                            // Ordering by MID joins Models so rows sort by ModelName, then Name.
                            sTemp = " FROM [BBBBB].[dbo].[Variables] INNER JOIN [BBBBB].[dbo].[Models] ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                            bProcessed = true;
                            break;
                        }
                        else
                        {
                            // Any other matched field sorts by its own column name.
                            sTemp = " FROM [BBBBB].[dbo].[Variables] ORDER BY " + lstFieldName[i];
                            bProcessed = true;
                            break;
                        }
                    }
                }
                // No field in lstFieldName matched iOrder, so there is no valid ordering and a
                // localized error is returned.
                if (bProcessed == false)
                {
                    getRet = string.Format(AOLLocalization.Properties.Resources.UnknownSortingOrderIOrder, iOrder.ToString());
                    goto Label_GetRS_Exit;
                }

                sVarFieldNames += sTemp;

                // As in GetVarList, the time taken before the export is stored in the refreshed
                // slots.
                double eNow = DateTime.Now.ToOADate();
                // The quoted header names are joined with AOLConstants.StringSemicolon into a
                // single header line.
                string sHeader = String.Join(AOLConstants.StringSemicolon, lstHeader);
                // The query runs inside Table2TxtFileForConfigDB, which writes the result for
                // sClientFolder. On failure, the timestamps below are not updated.
                getRet = Table2TxtFileForConfigDB(true, sPw, "Variables", "", sVarFieldNames, sClientFolder, ProjectTopDir, sHeader);
                if (getRet.Length > 0)
                {
                    goto Label_GetRS_Exit;
                }

                // The stamps are updated once the export succeeds, before the file is read back.
                for (int i = 0; i < bNeedRefresh.Length; i++)
                {
                    if (bNeedRefresh[i])
                    {
                        arrTimeStamp[i] = eNow;
                    }
                }

                // The exported file is read from the modified-project config work directory under
                // sClientFolder. Its text is returned to the caller instead of a DataTable.
                string sFilePath = Path.Combine(ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig, sClientFolder, "Variables.txt");
                getRet = FileFolderUtils.GetFileContent(out sVariableTexts, sFilePath);
            }
            catch (Exception exc)
            {
                // Exceptions, including a missing dictionary key or an index past the end of
                // arrTimeStamp, are turned into the returned error text.
                getRet = exc.Message + "\r\n" + exc.StackTrace;
            }

        // On failure, the units, tags and models tables are set to null, so the caller never uses
        // a list left over from a failed call.
        Label_GetRS_Exit:
            if (getRet.Length > 0)
            {
                if (rsUnits != null)
                {
                    rsUnits.Clear(); rsUnits.Clear(); rsUnits = null;
                }
                
                if (rsTags != null)
                {
                    rsTags.Clear(); rsTags.Dispose(); rsTags = null;
                }

                if (rsModels != null)
                {
                    rsModels.Clear(); rsModels.Dispose(); rsModels = null;
                }

                getRet += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return getRet;
        }


        /// <summary>
        /// Loads variables for the general specification view, using a fixed layout of 22 timestamp
        /// slots (0 to 21) that map to named Variables columns. Unlike GetRSForAVariablesView, it
        /// always refreshes the units, tags and models lists and returns the variables as a
        /// DataTable. TimeStamp must hold at least 22 entries.
        /// </summary>
        public static string GetVarGSpec(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            string getRet = string.Empty;
            bool[] bNeedRefresh = new bool[TimeStamp.Count()];

            rsUnits = null;
            rs = null;
            rsTags = null;
            rsModels = null;
            try
            {
                // The custom units list is fetched before the tag list and the models list. Any
                // failure ends the call at once with that error.
                getRet = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                if (getRet.Length > 0)
                {
                    goto Label_GetRS_Exit;
                }

                // bHasModifiedTag is set from rsUnits, and the early-exit test below pairs it with
                // the unit-based orders VarUnitsType and VariableUnits.
                bool bHasModifiedTag;
                if (rsUnits == null)
                {
                    bHasModifiedTag = false;
                }
                else
                {
                    bHasModifiedTag = true;
                }

                getRet = GetTagList(sPw, out rsTags, ref TagTS);
                if (getRet.Length > 0)
                {
                    goto Label_GetRS_Exit;
                }

                // bHasModifiedUOM is set from rsTags, and the early-exit test pairs it with the
                // SourceTag and AltSourceTag orders.
                bool bHasModifiedUOM;
                if (rsTags == null)
                {
                    bHasModifiedUOM = false;
                }
                else
                {
                    bHasModifiedUOM = true;
                }

                getRet = GetModelList(sPw, out rsModels, ref ModelTS);
                if (getRet.Length > 0)
                {
                    goto Label_GetRS_Exit;
                }

                bool bHasXID;
                if (rsModels == null)
                {
                    bHasXID = false;
                }
                else
                {
                    bHasXID = true;
                }

                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                {
                    bNeedRefresh[0] = true;
                }

                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                {
                    bNeedRefresh[1] = true;
                }


                // An added variable refreshes every slot from 2 to 21. Otherwise, each column is
                // checked against its own server stamp below.
                if (bNeedRefresh[0])
                {
                    for (int i = 2; i < bNeedRefresh.Length; i++)
                    {
                        bNeedRefresh[i] = true;
                    }
                }
                else
                {
                    // A name change also refreshes slot 21 (MID), as the name-based ordering used
                    // with MID can move rows.
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        bNeedRefresh[2] = true;
                        bNeedRefresh[21] = true;
                    }

                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Description")))
                    {
                        bNeedRefresh[3] = true;
                    }

                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName")))
                    {
                        bNeedRefresh[4] = true;
                    }

                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType")))
                    {
                        //Must also refresh associated with VarUnitsType
                        bNeedRefresh[4] = true;
                        bNeedRefresh[5] = true;
                        bNeedRefresh[6] = true;
                    }

                    // A change to VariableUnits refreshes only its own slot. A change to
                    // VarUnitsType, by contrast, also pulls in slots 4 and 6.
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits")))
                    {
                        bNeedRefresh[6] = true;
                    }

                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTag")))
                    {
                        bNeedRefresh[7] = true;
                    }

                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_AltSourceTag")))
                    {
                        bNeedRefresh[8] = true;
                    }

                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Critical")))
                    {
                        bNeedRefresh[9] = true;
                    }

                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MeasProcFlag")))
                    {
                        bNeedRefresh[10] = true;
                    }

                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ParameterPair")))
                    {
                        bNeedRefresh[11] = true;
                    }

                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SecMeas")))
                    {
                        bNeedRefresh[12] = true;
                    }

                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PairedTo")))
                    {
                        bNeedRefresh[13] = true;
                    }

                    if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_AlternateTo")))
                    {
                        bNeedRefresh[14] = true;
                    }

                    if (TimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_UnitsInModel")))
                    {
                        bNeedRefresh[15] = true;
                    }

                    if (TimeStamp[16] <
                        AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SpecType")))
                    {
                        bNeedRefresh[16] = true;
                    }

                    if (TimeStamp[17] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTagType")))
                    {
                        bNeedRefresh[17] = true;
                    }

                    if (TimeStamp[18] <
                        AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag")))
                    {
                        bNeedRefresh[18] = true;
                    }

                    if (TimeStamp[19] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue")))
                    {
                        bNeedRefresh[19] = true;
                    }

                    if (TimeStamp[20] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                    {
                        bNeedRefresh[20] = true;
                    }

                    if (TimeStamp[21] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                    {
                        bNeedRefresh[21] = true;
                    }
                }

                // The scan stops at the first stale slot.
                bool bNone = true;
                for (int i = 0; i < bNeedRefresh.Length; i++)
                {
                    if (bNeedRefresh[i])
                    {
                        bNone = false;
                        break;
                    }
                }

                // The query is skipped only when an order is given, nothing is stale, and no
                // refreshed list feeds the active ordering. For example, ordering by SourceTag
                // after GetTagList returned a table still runs the query, which then selects VarID
                // alone in the new tag order.
                if (HasOrder && bNone && ((iOrder != AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType") || !bHasModifiedTag) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits") || !bHasModifiedTag) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "SourceTag") || !bHasModifiedUOM) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "AltSourceTag") || !bHasModifiedUOM) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "MID") || !bHasXID)))
                {
                    goto Label_GetRS_Exit;
                }

                // VarID is always selected, and each stale slot appends its column together with
                // its UserEntered companion where one exists. Name is always qualified with the
                // Variables table.
                string cliSql = "SELECT VarID";
                if (bNeedRefresh[2])
                {
                    cliSql += ", Variables.Name, Variables.NameUserEntered";
                }

                if (bNeedRefresh[3])
                {
                    // Description and MID are qualified only for the MID ordering, whose FROM
                    // clause joins Models.
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        cliSql += ", Variables.Description, Variables.DescriptionUserEntered";
                    }
                    else
                    {
                        cliSql += ", Description, DescriptionUserEntered";
                    }
                }

                if (bNeedRefresh[4])
                {
                    cliSql += ", PhysicalTypeDisplayName";
                }

                if (bNeedRefresh[5])
                {
                    cliSql += ", VarUnitsType, VarUnitsTypeUserEntered";
                }

                if (bNeedRefresh[6])
                {
                    cliSql += ", VariableUnits, VariableUnitsUserEntered";
                }

                if (bNeedRefresh[7])
                {
                    cliSql += ", SourceTag, SourceTagUserEntered";
                }

                if (bNeedRefresh[8])
                {
                    cliSql += ", AltSourceTag, AltSourceTagUserEntered";
                }

                if (bNeedRefresh[9])
                {
                    cliSql += ", Critical, CriticalUserEntered";
                }

                if (bNeedRefresh[10])
                {
                    cliSql += ", MeasProcFlag, MeasProcFlagUserEntered";
                }

                if (bNeedRefresh[11])
                {
                    cliSql += ", ParameterPair, ParameterPairUserEntered";
                }

                if (bNeedRefresh[12])
                {
                    cliSql += ", SecMeas, SecMeasUserEntered";
                }

                if (bNeedRefresh[13])
                {
                    cliSql += ", PairedTo, PairedToUserEntered";
                }

                if (bNeedRefresh[14])
                {
                    cliSql += ", AlternateTo, AlternateToUserEntered";
                }

                if (bNeedRefresh[15])
                {
                    cliSql += ", UnitsInModel";
                }

                if (bNeedRefresh[16])
                {
                    cliSql += ", SpecType";
                }

                if (bNeedRefresh[17])
                {
                    cliSql += ", SourceTagType, SourceTagTypeUserEntered";
                }

                if (bNeedRefresh[18])
                {
                    cliSql += ", TargetTag, TargetTagUserEntered";
                }

                if (bNeedRefresh[19])
                {
                    cliSql += ", RTOResultsValue, RTOResultsValueUserEntered";
                }

                if (bNeedRefresh[20])
                {
                    cliSql += ", VariableType";
                }

                if (bNeedRefresh[21])
                {
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        cliSql += ", Variables.MID";
                    }
                    else
                    {
                        cliSql += ", MID";
                    }
                }

                // iOrder is compared with each known field's order index in turn, and the first
                // match picks the FROM and ORDER BY tail.
                string sTemp = string.Empty;
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                {
                    sTemp = " FROM Variables ORDER BY VarID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                {
                    sTemp = " FROM Variables ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Description"))
                {
                    sTemp = " FROM Variables ORDER BY Description";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
                {
                    // The VarUnitsType order sorts by PhysicalTypeDisplayName.
                    sTemp = " FROM Variables ORDER BY PhysicalTypeDisplayName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
                {
                    // Only variables whose unit ID and type match a Units row are returned, sorted
                    // by unit name.
                    sTemp = " FROM Variables INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Variables.VariableUnits = Units.UID  AND Variables.VarUnitsType = Units.TypeID ORDER BY Units.Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTag"))
                {
                    sTemp = " FROM Variables ORDER BY SourceTag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "AltSourceTag"))
                {
                    sTemp = " FROM Variables ORDER BY AltSourceTag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Critical"))
                {
                    sTemp = " FROM Variables ORDER BY Critical";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MeasProcFlag"))
                {
                    sTemp = " FROM Variables ORDER BY MeasProcFlag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ParameterPair"))
                {
                    sTemp = " FROM Variables ORDER BY ParameterPair";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SecMeas"))
                {
                    sTemp = " FROM Variables ORDER BY SecMeas";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "PairedTo"))
                {
                    sTemp = " FROM Variables ORDER BY PairedTo";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "AlternateTo"))
                {
                    sTemp = " FROM Variables ORDER BY AlternateTo";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "UnitsInModel"))
                {
                    sTemp = " FROM Variables ORDER BY UnitsInModel";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SpecType"))
                {
                    sTemp = " FROM Variables ORDER BY SpecType";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTagType"))
                {
                    sTemp = " FROM Variables ORDER BY SourceTagType";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "TargetTag"))
                {
                    sTemp = " FROM Variables ORDER BY TargetTag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue"))
                {
                    sTemp = " FROM Variables ORDER BY RTOResultsValue";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableType"))
                {
                    sTemp = " FROM Variables ORDER BY VariableType";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                {
                    // The MID order joins Models to sort by ModelName, then Name.
                    sTemp = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                }
                else
                {
                    // An order index that matches no known field returns a localized error, and no
                    // query runs.
                    getRet = string.Format(AOLLocalization.Properties.Resources.UnknownSortingOrderIOrder, iOrder.ToString());
                    goto Label_GetRS_Exit;
                }


                cliSql += sTemp;

                // The time is taken before the query, so changes made while the query runs remain
                // stale for the next call.
                double eNow = DateTime.Now.ToOADate();
                // The lock lets only one thread at a time run a query through the connection
                // returned by GetCfgDBCn.
                lock (m_cnCfgDBSQLLockObject)
                {
                    getRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), cliSql, out rs);
                }

                if (getRet.Length > 0)
                {
                    goto Label_GetRS_Exit;
                }

                // Only the slots that were queried move forward to eNow.
                for (int i = 0; i < bNeedRefresh.Length; i++)
                {
                    if (bNeedRefresh[i])
                    {
                        TimeStamp[i] = eNow;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception becomes the error text, and the shared exit below releases every
                // table.
                getRet = exc.Message + "\r\n" + exc.StackTrace;
            }

        // On failure, the variables, units, tags and models tables are all set to null, and the
        // routine name is appended to the message.
        Label_GetRS_Exit:
            if (getRet.Length > 0)
            {
                if (rsUnits != null)
                {
                    rsUnits.Clear(); rsUnits.Clear(); rsUnits = null;
                }
                
                if (rs != null)
                {
                    rs.Clear(); rs.Dispose(); rs = null;
                }
                
                if (rsTags != null)
                {
                    rsTags.Clear(); rsTags.Dispose(); rsTags = null;
                }

                if (rsModels != null)
                {
                    rsModels.Clear(); rsModels.Dispose(); rsModels = null;
                }

                getRet += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return getRet;
        }
    }
}

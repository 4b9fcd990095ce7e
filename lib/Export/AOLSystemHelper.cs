using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace AOLUtils
{
    // Schema knowledge of the configuration database (from the schema file), the change time stamps of its tables
    // and fields, and the SQL that moves configuration tables into their text tables (textXxx) for dumps.
    // Text table layout: the columns of the config table; a foreign-key field F holds the referenced name and
    // F2 the referenced ID (its flag F2UserEntered).
    public static class AOLSystemHelper
    {
        public static string SchemaFilePathName = Path.Combine(AppContext.BaseDirectory, "AOLConfigDB.sql");
        public static Dictionary<string, AOLTableInfo> dicAOLTableInfo = new Dictionary<string, AOLTableInfo>(StringComparer.OrdinalIgnoreCase);
        public static List<string> TablesWithSingleTimestamp = new List<string> { "Sections", "Units", "UnitsTypes", "Journals", "ReadSupScripts", "CaseScripts", "XFiles", "SigTIDs", "SigTIDMIDs" };
        public static int m_NumberOfKeysForVTLink = 36; // Added, Deleted, Name, 31 VT link fields, VariableType, MID
        public static short[] m_arrCfgTimeStampIndexForTablesWithSingleTimestamp = new short[0];
        public static short[] m_arrTagsCfgTimeStampIndex = new short[0];
        public static short[] m_arrModelsCfgTimeStampIndex = new short[0];
        public static short[] m_arrVariablesCfgTimeStampIndex = new short[0];
        public static short[] m_arrDCRunsCfgTimeStampIndex = new short[0];
        public static short[] m_arrSetupCfgTimeStampIndex = new short[0];

        private static readonly object m_oLock = new object();
        private static Dictionary<string, short> m_dicCfgTimeStampIndex = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase);
        private static List<double> m_lstCfgTimeStamp = new List<double>();
        private static List<double> m_lstCfgClientTimeStamp = new List<double>();

        private static readonly Dictionary<string, short> m_dicTableID = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase)
        {
            {"Models",2},{"RunSequences",3},{"ModelRunInputs",4},{"ResultSets",5},{"DCRuns",6},{"TrainingObjects",7},{"Snapshots",8},
            {"Tags",9},{"BadDataSlices",11},{"BadDataSliceTags",12},{"Patterns",13},{"PatternTags",14},{"PatternMatchs",15},
            {"Variables",22},{"TrainingObjTags",23},{"TrainedVars",24},{"TrainingResults",25},{"NNLayers",26},{"Forms",29},
            {"CleanupSpecs",45},{"ResultsPlots",46}
        };
        private static readonly Dictionary<string, string> m_dicNameField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { {"Tags","TagName"}, {"Models","ModelName"}, {"Forms","FormName"} };
        // Table.Field=RefTable.RefIDField.RefNameField; besides these every TID refers to Tags and every MID to Models
        private static readonly string[] m_arrFKeyRule = {
            "Variables.VarUnitsType=UnitsTypes.ID.UnitsType", "Variables.VariableUnits=Units.UID.Name", "Tags.UnitType=UnitsTypes.ID.UnitsType",
            "Tags.SourceUnits=Units.UID.Name", "Tags.DisplayUnits=Units.UID.Name", "Units.TypeID=UnitsTypes.ID.UnitsType",
            "Tags.Section=Sections.ID.Name", "BadDataSliceTags.SliceID=BadDataSlices.AutoID.Name", "PatternTags.PatternID=Patterns.AutoID.Name",
            "PatternMatchs.PatternID=Patterns.AutoID.Name" };
        private static readonly string[] m_arrDumpOrder = { "Setup", "Models", "Tags", "Variables", "UnitsTypes", "Units", "Sections", "BadDataSlices", "BadDataSliceTags", "Patterns", "PatternTags", "PatternMatchs" };
        private static readonly string[] m_arrCdTables = { "Setup", "Sections", "Tags", "UnitsTypes", "Units" };
        private static readonly string[] m_arrModelRunTables = { "Models", "", "Variables", "UnitsTypes", "Units" };
        private static readonly string[] m_arrPlantDataTables = { "BadDataSlices", "BadDataSliceTags", "Patterns", "PatternTags", "PatternMatchs" };

        private static string Err(string s)
        {
            return s.Length == 0 ? s : s + "\r\nRoutine=AOLSystemHelper." + new System.Diagnostics.StackFrame(1).GetMethod().Name;
        }

        // The change signals (time stamps) kept for the configuration database start empty.
        public static string InitializeAOLSignalInDB()
        {
            lock (m_oLock)
            {
                m_dicCfgTimeStampIndex.Clear();
                m_lstCfgTimeStamp.Clear();
                m_lstCfgClientTimeStamp.Clear();
            }
            return "";
        }

        public static void InitializeSchema()
        {
            lock (m_oLock)
            {
                dicAOLTableInfo.Clear();
                if (!File.Exists(SchemaFilePathName))
                    return;
                string sAll = Regex.Replace(File.ReadAllText(SchemaFilePathName), @"--[^\n]*", "");
                foreach (Match m in Regex.Matches(sAll, @"CREATE\s+TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:[\[""`]?\w+[\]""`]?\.)*[\[""`]?(\w+)[\]""`]?\s*\((.*?)\)\s*(?:;|\bGO\b|$|(?=\s*CREATE\b))", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    AddTableInfo(m.Groups[1].Value, m.Groups[2].Value);
                foreach (AOLTableInfo ti in dicAOLTableInfo.Values)
                {
                    foreach (AOLFieldInfo fi in ti.dicAOLFieldInfo.Values)
                        fi.HasUserEnteredFlag = ti.dicAOLFieldInfo.ContainsKey(fi.Name + "UserEntered");
                    ti.lstFieldName = ti.lstColumnName.Where(c => !(c.EndsWith("UserEntered", StringComparison.OrdinalIgnoreCase) && ti.dicAOLFieldInfo.ContainsKey(c.Substring(0, c.Length - 11)))).ToList();
                    if (ti.Name.StartsWith("text", StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (string sF in ti.lstFieldName)
                    {
                        if (sF.Equals("TID", StringComparison.OrdinalIgnoreCase) && !ti.Name.Equals("Tags", StringComparison.OrdinalIgnoreCase))
                            SetFKey(ti.Name, sF, "Tags", "TID", "TagName");
                        else if (sF.Equals("MID", StringComparison.OrdinalIgnoreCase) && !ti.Name.Equals("Models", StringComparison.OrdinalIgnoreCase))
                            SetFKey(ti.Name, sF, "Models", "MID", "ModelName");
                    }
                }
                foreach (string sRule in m_arrFKeyRule)
                {
                    string[] a = sRule.Split('=', '.');
                    SetFKey(a[0], a[1], a[2], a[3], a[4]);
                }
                foreach (var kv in new[] { ("Tags", AOLConstants.garrTTLinkFldName), ("Variables", AOLConstants.garrVTLinkFldName), ("Models", AOLConstants.garrMTLinkFldName) })
                    foreach (string sF in kv.Item2 ?? new string[0])
                        if (!String.IsNullOrEmpty(sF))
                            SetFKey(kv.Item1, sF, "Tags", "TID", "TagName");
            }
        }

        private static void AddTableInfo(string sTable, string sBody)
        {
            AOLTableInfo ti = new AOLTableInfo { Name = sTable };
            ti.TableID = m_dicTableID.TryGetValue(sTable, out short iID) ? iID : (short)-1;
            List<string> lstPart = new List<string>();
            int iDepth = 0, iStart = 0;
            for (int i = 0; i <= sBody.Length; i++)
            {
                if (i == sBody.Length || (sBody[i] == ',' && iDepth == 0)) { lstPart.Add(sBody.Substring(iStart, i - iStart).Trim()); iStart = i + 1; }
                else if (sBody[i] == '(') iDepth++;
                else if (sBody[i] == ')') iDepth--;
            }
            foreach (string sPart in lstPart)
            {
                Match mk = Regex.Match(sPart, @"^(?:CONSTRAINT\s+\S+\s+)?PRIMARY\s+KEY[^(]*\(\s*[\[""`]?(\w+)", RegexOptions.IgnoreCase);
                if (mk.Success) { ti.KeyField = mk.Groups[1].Value; continue; }
                if (sPart.Length == 0 || Regex.IsMatch(sPart, @"^(CONSTRAINT|UNIQUE|FOREIGN|CHECK|INDEX|KEY)\b", RegexOptions.IgnoreCase))
                    continue;
                Match mc = Regex.Match(sPart, @"^[\[""`]?(\w+)[\]""`]?\s*([A-Za-z]+(?:\s*\([^)]*\))?)?", RegexOptions.IgnoreCase);
                if (!mc.Success) continue;
                AOLFieldInfo fi = new AOLFieldInfo { Name = mc.Groups[1].Value, SqlType = mc.Groups[2].Value.Trim() };
                fi.DataType = SqlTypeToAOLDataType(fi.SqlType);
                if (Regex.IsMatch(sPart, @"PRIMARY\s+KEY|IDENTITY|AUTOINCREMENT", RegexOptions.IgnoreCase) && ti.KeyField == "")
                    ti.KeyField = fi.Name;
                ti.lstColumnName.Add(fi.Name);
                ti.dicAOLFieldInfo[fi.Name] = fi;
            }
            if (ti.KeyField != "" && ti.dicAOLFieldInfo.ContainsKey(ti.KeyField))
                ti.dicAOLFieldInfo[ti.KeyField].IsKey = true;
            dicAOLTableInfo[sTable] = ti;
        }

        // 1 Int16, 2 Single, 4 string, 5 long text, 6 date/time, 7 Int32, 8 Double, 9 Boolean
        private static short SqlTypeToAOLDataType(string sType)
        {
            string s = sType.ToUpperInvariant();
            if (s.Contains("MAX") || s.StartsWith("NTEXT") || s == "TEXT" || s.StartsWith("XML")) return 5;
            if (s.StartsWith("SMALLINT") || s.StartsWith("TINYINT")) return 1;
            if (s.StartsWith("REAL")) return 2;
            if (s.Contains("CHAR") || s.StartsWith("UNIQUEIDENTIFIER")) return 4;
            if (s.Contains("DATE") || s.Contains("TIME")) return 6;
            if (s.StartsWith("INT") || s.StartsWith("BIGINT")) return 7;
            if (s.StartsWith("FLOAT") || s.StartsWith("DOUBLE") || s.StartsWith("DECIMAL") || s.StartsWith("NUMERIC") || s.Contains("MONEY")) return 8;
            if (s.StartsWith("BIT") || s.StartsWith("BOOL")) return 9;
            return 4;
        }

        private static void SetFKey(string sTable, string sField, string sRefTable, string sRefID, string sRefName)
        {
            if (dicAOLTableInfo.TryGetValue(sTable, out AOLTableInfo ti) && ti.dicAOLFieldInfo.TryGetValue(sField, out AOLFieldInfo fi) && !fi.IsKey && dicAOLTableInfo.ContainsKey(sRefTable))
            {
                fi.FKeyTable = sRefTable;
                fi.FKeyIDField = sRefID;
                fi.FKeyNameField = sRefName;
            }
        }

        public static string GetAOLDataType(string sTableName, string sFieldName, out short iDataType)
        {
            iDataType = 0;
            if (!dicAOLTableInfo.TryGetValue(sTableName ?? "", out AOLTableInfo ti) || !ti.dicAOLFieldInfo.TryGetValue(sFieldName ?? "", out AOLFieldInfo fi))
                return Err(String.Format(AOLLocalization.Properties.Resources.NotFound, sTableName + "." + sFieldName));
            iDataType = fi.DataType;
            return "";
        }

        private static AOLTableInfo TableByID(int iTableID)
        {
            return dicAOLTableInfo.Values.FirstOrDefault(t => t.TableID == iTableID);
        }

        public static string GetFieldName(int iTableID, int iIndex, out string sFieldName)
        {
            sFieldName = "";
            AOLTableInfo ti = TableByID(iTableID);
            if (ti == null)
                return Err(String.Format(AOLLocalization.Properties.Resources.UnexpectedTableIDEncountered, iTableID.ToString()));
            return Err(ti.GetFieldName(iIndex, out sFieldName));
        }

        public static short GetOrderIndex(string sTableName, string sFieldName)
        {
            if (!dicAOLTableInfo.TryGetValue(sTableName ?? "", out AOLTableInfo ti))
                return -1;
            return (short)ti.lstFieldName.FindIndex(f => f.Equals(sFieldName, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetOrderFiledNameForTablesWithSingleTimestamp(string sTableName, out string sOrderField)
        {
            sOrderField = "";
            if (!dicAOLTableInfo.TryGetValue(sTableName ?? "", out AOLTableInfo ti))
                return Err(String.Format(AOLLocalization.Properties.Resources.NotFound, sTableName));
            sOrderField = ti.KeyField != "" ? ti.KeyField : ti.lstFieldName.FirstOrDefault() ?? "";
            return "";
        }

        // ---- change time stamps: one per key (Table_Field, Object_Added/_Deleted, whole table), server and client copies
        private static string Singular(string sTable)
        {
            return sTable.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? sTable.Substring(0, sTable.Length - 1) : sTable;
        }

        public static void InitializeCfgTimeStamp()
        {
            lock (m_oLock)
            {
                InitializeAOLSignalInDB();
                foreach (AOLTableInfo ti in dicAOLTableInfo.Values.Where(t => !t.Name.StartsWith("text", StringComparison.OrdinalIgnoreCase)))
                {
                    if (TablesWithSingleTimestamp.Contains(ti.Name, StringComparer.OrdinalIgnoreCase))
                        continue;
                    if (!ti.Name.Equals("Setup", StringComparison.OrdinalIgnoreCase))
                    {
                        GetCfgTimeStampIndex(Singular(ti.Name) + "_Added");
                        GetCfgTimeStampIndex(Singular(ti.Name) + "_Deleted");
                    }
                    string sNameField = m_dicNameField.TryGetValue(ti.Name, out string s) ? s : "Name";
                    // name field first and key field last, so that a range of indexes covers the whole table
                    foreach (string sF in ti.lstFieldName.OrderBy(f => f.Equals(sNameField, StringComparison.OrdinalIgnoreCase) ? 0 : f.Equals(ti.KeyField, StringComparison.OrdinalIgnoreCase) ? 2 : 1))
                        GetCfgTimeStampIndex(ti.Name + "_" + sF);
                }
                foreach (string sT in TablesWithSingleTimestamp)
                    GetCfgTimeStampIndex(sT);
                GetCfgTimeStampIndex("Device_List");
                m_arrCfgTimeStampIndexForTablesWithSingleTimestamp = TablesWithSingleTimestamp.Select(t => GetCfgTimeStampIndex(t)).ToArray();
                m_arrTagsCfgTimeStampIndex = IndexesOfTable("Tags");
                m_arrModelsCfgTimeStampIndex = IndexesOfTable("Models");
                m_arrVariablesCfgTimeStampIndex = IndexesOfTable("Variables");
                m_arrDCRunsCfgTimeStampIndex = IndexesOfTable("DCRuns");
                m_arrSetupCfgTimeStampIndex = dicAOLTableInfo.TryGetValue("Setup", out AOLTableInfo tiSetup)
                    ? tiSetup.lstFieldName.Select(f => GetCfgTimeStampIndex("Setup_" + f)).ToArray() : new short[0];
            }
        }

        private static short[] IndexesOfTable(string sTable)
        {
            string sPrefix = sTable + "_", sAdded = Singular(sTable) + "_Added", sDeleted = Singular(sTable) + "_Deleted";
            return m_dicCfgTimeStampIndex.Where(kv => kv.Key.StartsWith(sPrefix, StringComparison.OrdinalIgnoreCase) || kv.Key.Equals(sAdded, StringComparison.OrdinalIgnoreCase) || kv.Key.Equals(sDeleted, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Value).OrderBy(i => i).ToArray();
        }

        // A key seen for the first time gets its own time stamp (changed "now" for the server, never read for the client).
        public static short GetCfgTimeStampIndex(string sKey)
        {
            lock (m_oLock)
            {
                if (!m_dicCfgTimeStampIndex.TryGetValue(sKey ?? "", out short i))
                {
                    i = (short)m_lstCfgTimeStamp.Count;
                    m_dicCfgTimeStampIndex[sKey ?? ""] = i;
                    m_lstCfgTimeStamp.Add(DateTime.Now.ToOADate());
                    m_lstCfgClientTimeStamp.Add(-1);
                }
                return i;
            }
        }

        // Index iIndex of a table: its fields in order, then Object_Added, then Object_Deleted.
        public static string GetCfgTimeStampIndex(int iTableID, int iIndex, out short nIndex)
        {
            nIndex = -1;
            AOLTableInfo ti = TableByID(iTableID);
            if (ti == null)
                return Err(String.Format(AOLLocalization.Properties.Resources.UnexpectedTableIDEncountered, iTableID.ToString()));
            int n = ti.lstFieldName.Count;
            if (iIndex < 0 || iIndex > n + 1)
                return Err(String.Format(AOLLocalization.Properties.Resources.NotFound, ti.Name + " field #" + iIndex.ToString()));
            nIndex = GetCfgTimeStampIndex(iIndex < n ? ti.Name + "_" + ti.lstFieldName[iIndex] : Singular(ti.Name) + (iIndex == n ? "_Added" : "_Deleted"));
            return "";
        }

        private static double GetAt(List<double> lst, int i)
        {
            lock (m_oLock)
                return i >= 0 && i < lst.Count ? lst[i] : 0;
        }

        private static void SetAt(List<double> lst, int i, double d)
        {
            lock (m_oLock)
                if (i >= 0 && i < lst.Count) lst[i] = d;
        }

        public static double GetCfgTimeStampByIndex(int iIndex) { return GetAt(m_lstCfgTimeStamp, iIndex); }
        public static void SetCfgTimeStampByIndex(int iIndex, double dTimeStamp) { SetAt(m_lstCfgTimeStamp, iIndex, dTimeStamp); }
        public static double GetCfgClientTimeStampByIndex(int iIndex) { return GetAt(m_lstCfgClientTimeStamp, iIndex); }
        public static void SetCfgClientTimeStampByIndex(int iIndex, double dTimeStamp) { SetAt(m_lstCfgClientTimeStamp, iIndex, dTimeStamp); }

        public static void SetCfgClientTimeStampByKeyList(List<string> lstKey, double dTimeStamp)
        {
            foreach (string sKey in lstKey)
                SetCfgClientTimeStampByIndex(GetCfgTimeStampIndex(sKey), dTimeStamp);
        }

        public static void ResetCfgTimeStamp(double dTimeStamp)
        {
            lock (m_oLock)
                for (int i = 0; i < m_lstCfgTimeStamp.Count; i++) m_lstCfgTimeStamp[i] = dTimeStamp;
        }

        public static void ResetCfgClientTimeStamp(double dTimeStamp)
        {
            lock (m_oLock)
                for (int i = 0; i < m_lstCfgClientTimeStamp.Count; i++) m_lstCfgClientTimeStamp[i] = dTimeStamp;
        }

        // ---- fields and tables of the run-input dumps
        private static string FieldsOf(string sTable, out List<string> lstFields)
        {
            lstFields = new List<string>();
            if (!dicAOLTableInfo.TryGetValue(sTable, out AOLTableInfo ti))
                return Err(String.Format(AOLLocalization.Properties.Resources.NotFound, sTable));
            lstFields = new List<string>(ti.lstFieldName);
            return "";
        }

        public static string GetSetupFieldsForDCRunInput(out List<string> lstFields) { return FieldsOf("Setup", out lstFields); }
        public static string GetTagsFieldsForDCRunInput(out List<string> lstFields) { return FieldsOf("Tags", out lstFields); }
        public static string GetModelsFieldsForModelRunInput(out List<string> lstFields) { return FieldsOf("Models", out lstFields); }
        public static string GetVariablesFieldsForModelRunInput(out List<string> lstFields) { return FieldsOf("Variables", out lstFields); }
        public static string GetUnitsTypesFieldsForModelRunInput(out List<string> lstFields) { return FieldsOf("UnitsTypes", out lstFields); }
        public static string GetUnitsFieldsForModelRunInput(out List<string> lstFields) { return FieldsOf("Units", out lstFields); }

        public static string GetConfigTablesForDumpDCRunInput(out string[] arrTables)
        {
            // file order that the reader of a run's input takes: Setup, Tags, Sections, then the plant-data tables and units
            arrTables = new[] { "Setup", "Tags", "Sections" }.Concat(m_arrPlantDataTables).Concat(m_arrCdTables.Skip(3)).Select(t => t.ToUpperInvariant()).ToArray();
            return "";
        }

        public static string GetConfigTablesForDumpModelRunInput(out string[] arrTables)
        {
            arrTables = m_arrModelRunTables.Where(t => t != "").Select(t => t.ToUpperInvariant()).ToArray();
            return "";
        }

        // Tables of a dump in file order (the order of the field dictionaries TextTables2Files takes).
        public static string[] GetTablesForDump(ProjectExportTypeEnum eType)
        {
            if (eType == ProjectExportTypeEnum.Cd) { GetConfigTablesForDumpDCRunInput(out string[] a); return a; }
            if (eType == ProjectExportTypeEnum.ModelRun) { GetConfigTablesForDumpModelRunInput(out string[] a); return a; }
            return m_arrDumpOrder.Concat(dicAOLTableInfo.Keys.Where(t => dicAOLTableInfo.ContainsKey("text" + t) && !m_arrDumpOrder.Contains(t, StringComparer.OrdinalIgnoreCase)))
                .Select(t => t.ToUpperInvariant()).ToArray();
        }

        public static string[] GetDumpOrder() { return m_arrDumpOrder; }

        public static string GetDumpFileHeader(out string sHeader)
        {
            sHeader = "Version=" + VersionHelper.InternalVersion + "\t" + "Delimiter=" + AOLConstants.StringSemicolon + "\t" + "Culture=" + Thread.CurrentThread.CurrentCulture.ToString()
                + "\t" + "BuildNumber=" + VersionHelper.BuildNumberInt.ToString(CultureInfo.InvariantCulture);
            return "";
        }

        // Text table column that holds config column sCol (FK fields: F keeps the name, F2 the ID).
        public static string TextColumnOf(AOLTableInfo ti, string sCol, bool bID)
        {
            if (ti.dicAOLFieldInfo.TryGetValue(sCol, out AOLFieldInfo fi) && fi.IsFKey)
                return bID ? sCol + "2" : sCol;
            if (sCol.EndsWith("UserEntered", StringComparison.OrdinalIgnoreCase) && ti.dicAOLFieldInfo.TryGetValue(sCol.Substring(0, sCol.Length - 11), out AOLFieldInfo fb) && fb.IsFKey)
                return fb.Name + "2UserEntered";
            return sCol;
        }

        // Text table columns a dump file of sTable holds: those of the listed fields (all when null), their flags and the key.
        public static string TextColumnsForDump(string sTable, ICollection<string> colFields, out List<string> lstColumns)
        {
            lstColumns = new List<string>();
            if (!dicAOLTableInfo.TryGetValue(sTable, out AOLTableInfo ti) || !dicAOLTableInfo.TryGetValue("text" + sTable, out AOLTableInfo tiText))
                return Err(String.Format(AOLLocalization.Properties.Resources.NotFound, "text" + sTable));
            string[] arrFields = colFields == null ? null : colFields.ToArray();
            foreach (string c in ColumnsToTransfer(ti, tiText, arrFields, false).Concat(ColumnsToTransfer(ti, tiText, arrFields, true)).OrderBy(c => ti.lstColumnName.IndexOf(c)))
                foreach (string sCol in new[] { TextColumnOf(ti, c, false), TextColumnOf(ti, c, true) }.Distinct())
                    if (tiText.dicAOLFieldInfo.ContainsKey(sCol))
                        lstColumns.Add(sCol);
            return "";
        }

        // Config columns of a table to transfer: the listed fields (all when null) with their UserEntered flags and the key.
        private static List<string> ColumnsToTransfer(AOLTableInfo ti, AOLTableInfo tiText, string[] arrFields, bool bDecimal)
        {
            return ti.lstColumnName.Where(c =>
            {
                string sBase = ti.lstFieldName.Contains(c) ? c : c.Substring(0, c.Length - 11);
                AOLFieldInfo fi = ti.dicAOLFieldInfo[c];
                bool bListed = arrFields == null || c.Equals(ti.KeyField, StringComparison.OrdinalIgnoreCase) || arrFields.Contains(sBase, StringComparer.OrdinalIgnoreCase);
                return bListed && fi.IsDecimal == bDecimal && tiText.dicAOLFieldInfo.ContainsKey(TextColumnOf(ti, c, true));
            }).ToList();
        }

        private static string TablesAndFields(string[] arrTables, string[][] arrFieldLists, out List<Tuple<AOLTableInfo, AOLTableInfo, string[]>> lst)
        {
            lst = new List<Tuple<AOLTableInfo, AOLTableInfo, string[]>>();
            for (int i = 0; i < arrTables.Length; i++)
            {
                if (arrTables[i] == "")
                    continue;
                if (!dicAOLTableInfo.TryGetValue(arrTables[i], out AOLTableInfo ti) || !dicAOLTableInfo.TryGetValue("text" + arrTables[i], out AOLTableInfo tiText))
                    return String.Format(AOLLocalization.Properties.Resources.NotFound, "text" + arrTables[i]);
                lst.Add(Tuple.Create(ti, tiText, i < arrFieldLists.Length ? arrFieldLists[i] : null));
            }
            return "";
        }

        private static string[] MainTables(ProjectExportTypeEnum eType)
        {
            if (eType == ProjectExportTypeEnum.Cd) return m_arrCdTables;
            if (eType == ProjectExportTypeEnum.ModelRun) return m_arrModelRunTables;
            return m_arrDumpOrder.Except(m_arrPlantDataTables).Concat(dicAOLTableInfo.Keys.Where(t => dicAOLTableInfo.ContainsKey("text" + t) && !m_arrDumpOrder.Contains(t, StringComparer.OrdinalIgnoreCase))).ToArray();
        }

        public static string CheckVersion(float fVer, int iBuildNumber)
        {
            if (fVer <= 0 || fVer > VersionHelper.InternalVersionInFloat || iBuildNumber < 0)
                return String.Format(AOLLocalization.Properties.Resources.NotFound, "Version " + fVer.ToString(CultureInfo.InvariantCulture) + " build " + iBuildNumber.ToString());
            return "";
        }

        // Non-decimal columns: (optionally) empty the text table, then copy the rows (FK IDs go to the F2 columns).
        private static string NonDecimalCommands(string[] arrTables, string[][] arrFieldLists, bool bKeepTextTableRows, out string[] arrCommands)
        {
            arrCommands = new string[0];
            string sRet = TablesAndFields(arrTables, arrFieldLists, out var lst);
            if (sRet != "")
                return Err(sRet);
            List<string> lstCmd = new List<string>();
            foreach (var t in lst)
            {
                List<string> lstCol = ColumnsToTransfer(t.Item1, t.Item2, t.Item3, false);
                if (!bKeepTextTableRows)
                    lstCmd.Add("DELETE FROM " + t.Item2.Name);
                if (lstCol.Count > 0)
                    lstCmd.Add("INSERT INTO " + t.Item2.Name + " (" + String.Join(", ", lstCol.Select(c => "[" + TextColumnOf(t.Item1, c, true) + "]")) + ") SELECT "
                        + String.Join(", ", lstCol.Select(c => "[" + c + "]")) + " FROM " + t.Item1.Name);
            }
            arrCommands = lstCmd.ToArray();
            return "";
        }

        // Decimal columns: copied onto the text rows of the same key (single-row tables without key: from their row).
        private static string DecimalCommands(string[] arrTables, string[][] arrFieldLists, bool bOnlyEmptyValues, out string[] arrCommands)
        {
            arrCommands = new string[0];
            string sRet = TablesAndFields(arrTables, arrFieldLists, out var lst);
            if (sRet != "")
                return Err(sRet);
            List<string> lstCmd = new List<string>();
            foreach (var t in lst)
            {
                string sT = t.Item1.Name, sX = t.Item2.Name, sKey = t.Item1.KeyField;
                List<string> lstCol = ColumnsToTransfer(t.Item1, t.Item2, t.Item3, true);
                if (lstCol.Count == 0)
                    continue;
                string sWhere = bOnlyEmptyValues ? " WHERE " + String.Join(" AND ", lstCol.Select(c => sX + ".[" + c + "] IS NULL")) : "";
                if (sKey != "" && t.Item2.dicAOLFieldInfo.ContainsKey(sKey))
                    lstCmd.Add("UPDATE " + sX + " SET " + String.Join(", ", lstCol.Select(c => sX + ".[" + c + "] = " + sT + ".[" + c + "]"))
                        + " FROM " + sX + " INNER JOIN " + sT + " ON " + sX + ".[" + sKey + "] = " + sT + ".[" + sKey + "]" + sWhere);
                else
                    lstCmd.Add("UPDATE " + sX + " SET " + String.Join(", ", lstCol.Select(c => "[" + c + "] = (SELECT TOP 1 [" + c + "] FROM " + sT + ")")) + sWhere);
            }
            arrCommands = lstCmd.ToArray();
            return "";
        }

        // Name columns of FK fields filled from the referenced tables through the IDs in the F2 columns.
        private static string FKeyCommands(string[] arrTables, string[][] arrFieldLists, bool bOnlyEmptyNames, out string[] arrCommands)
        {
            List<string> lstCmd = new List<string>();
            for (int i = 0; i < arrTables.Length; i++)
            {
                if (!dicAOLTableInfo.TryGetValue(arrTables[i], out AOLTableInfo ti) || !dicAOLTableInfo.TryGetValue("text" + arrTables[i], out AOLTableInfo tiText))
                    continue;
                string[] arrFields = i < arrFieldLists.Length ? arrFieldLists[i] : null;
                foreach (AOLFieldInfo fi in ti.lstFieldName.Select(f => ti.dicAOLFieldInfo[f]).Where(f => f.IsFKey))
                {
                    if ((arrFields != null && !arrFields.Contains(fi.Name, StringComparer.OrdinalIgnoreCase)) || !tiText.dicAOLFieldInfo.ContainsKey(fi.Name) || !tiText.dicAOLFieldInfo.ContainsKey(fi.Name + "2"))
                        continue;
                    string sX = tiText.Name, sR = fi.FKeyTable;
                    lstCmd.Add("UPDATE " + sX + " SET " + sX + ".[" + fi.Name + "] = " + sR + ".[" + fi.FKeyNameField + "] FROM " + sX + " INNER JOIN " + sR
                        + " ON " + sX + ".[" + fi.Name + "2] = " + sR + ".[" + fi.FKeyIDField + "]" + (bOnlyEmptyNames ? " WHERE " + sX + ".[" + fi.Name + "] IS NULL" : ""));
                }
            }
            arrCommands = lstCmd.ToArray();
            return "";
        }

        private static string[] PlantDataTables(ProjectExportTypeEnum eType)
        {
            return eType == ProjectExportTypeEnum.ModelRun ? new string[0] : m_arrPlantDataTables;
        }

        public static string CommandsForTransferNonDecimalDataToTextTables(bool bKeepTextTableRows, int iBuildNumber, ProjectExportTypeEnum eType, IAOLConfig xConfigObj, string[] arrTables,
            string[] arrFields0, string[] arrFields1, string[] arrFields2, string[] arrFields3, string[] arrFields4, string[] arrFields5, string[] arrFields6, string[] arrFields7, string[] arrFields8, string[] arrFields9,
            out string[] arrCommands)
        {
            arrCommands = new string[0];
            string sRet = CheckVersion(VersionHelper.InternalVersionInFloat, iBuildNumber);
            if (sRet == "")
                sRet = NonDecimalCommands(arrTables ?? MainTables(eType), new[] { arrFields0, arrFields1, arrFields2, arrFields3, arrFields4, arrFields5, arrFields6, arrFields7, arrFields8, arrFields9 }, bKeepTextTableRows, out arrCommands);
            return Err(sRet);
        }

        public static string CommandsForTransferDecimalDataToTextTables(bool bOnlyEmptyValues, ProjectExportTypeEnum eType, IAOLConfig xConfigObj, string[] arrTables,
            string[] arrFields0, string[] arrFields1, string[] arrFields2, string[] arrFields3, string[] arrFields4, string[] arrFields5, out string[] arrCommands)
        {
            return Err(DecimalCommands(arrTables ?? MainTables(eType), new[] { arrFields0, arrFields1, arrFields2, arrFields3, arrFields4, arrFields5 }, bOnlyEmptyValues, out arrCommands));
        }

        public static string CommandsForFillFKeyFields(bool bOnlyEmptyNames, float fVer, int iBuildNumber, ProjectExportTypeEnum eType, IAOLConfig xConfigObj, string[] arrTables,
            string[] arrFields0, string[] arrFields1, string[] arrFields2, string[] arrFields3, string[] arrFields4, string[] arrFields5, string[] arrFields6, string[] arrFields7, string[] arrFields8, string[] arrFields9,
            out string[] arrCommands)
        {
            arrCommands = new string[0];
            string sRet = CheckVersion(fVer, iBuildNumber);
            if (sRet == "")
                sRet = FKeyCommands(arrTables ?? MainTables(eType), new[] { arrFields0, arrFields1, arrFields2, arrFields3, arrFields4, arrFields5, arrFields6, arrFields7, arrFields8, arrFields9 }, bOnlyEmptyNames, out arrCommands);
            return Err(sRet);
        }

        public static string CommandsForTransferPlantDataNonDecimalDataToTextTables(float fVer, bool bKeepTextTableRows, int iBuildNumber, ProjectExportTypeEnum eType,
            string[] arrFields0, string[] arrFields1, string[] arrFields2, string[] arrFields3, out string[] arrCommands)
        {
            arrCommands = new string[0];
            string sRet = CheckVersion(fVer, iBuildNumber);
            if (sRet == "")
                sRet = NonDecimalCommands(PlantDataTables(eType), new[] { arrFields0, arrFields1, arrFields2, arrFields3 }, bKeepTextTableRows, out arrCommands);
            return Err(sRet);
        }

        public static string CommandsForTransferPlantDataDecimalDataToTextTables(float fVer, bool bOnlyEmptyValues, int iBuildNumber, ProjectExportTypeEnum eType,
            string[] arrFields0, string[] arrFields1, string[] arrFields2, string[] arrFields3, out string[] arrCommands)
        {
            arrCommands = new string[0];
            string sRet = CheckVersion(fVer, iBuildNumber);
            if (sRet == "")
                sRet = DecimalCommands(PlantDataTables(eType), new[] { arrFields0, arrFields1, arrFields2, arrFields3 }, bOnlyEmptyValues, out arrCommands);
            return Err(sRet);
        }

        public static string CommandsForFillFKeyFieldsForPlantDataTables(float fVer, ProjectExportTypeEnum eType, int iBuildNumber, out string[] arrCommands)
        {
            arrCommands = new string[0];
            string sRet = CheckVersion(fVer, iBuildNumber);
            if (sRet == "")
                sRet = FKeyCommands(PlantDataTables(eType), new string[0][], false, out arrCommands);
            return Err(sRet);
        }
    }
}

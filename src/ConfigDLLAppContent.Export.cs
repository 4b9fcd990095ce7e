/*
 * Exports configuration tables as text files through the configuration service and converts tag
 * references inside formula text tables. TextTables2Files builds one SELECT per table, in the
 * order of arrTables or of the tables the export type dumps, and stops at the first error text.
 * FormulaI2SInTextTable reads formulas, rewrites [TID] references into tag names and writes
 * changed rows back in one command batch. Both return "" on success or an error text ending with a
 * Routine= line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AOLUtils;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent
    {
        // Writes the text tables of a dump to <work dir>\<sClientFolderName>\<TABLE>.txt (quoted header + records) through
        // xConfigObj.Table2TxtFile. The dictionaries restrict the fields of, in order: Setup, Models, Tags, Variables,
        // UnitsTypes, Units, Sections, BadDataSlices, BadDataSliceTags, Patterns, PatternTags (null: all fields).
        // sConditionModels / sConditionVariables (quotes doubled, as for a command inside a literal) select records.
        public static string TextTables2Files(ProjectExportTypeEnum eType, int iBuildNumber, IAOLConfig xConfigObj, float fVer, string[] arrTables, string sPw,
            string sSchemaIni, string sOrderBy, string sClientFolderName,
            Dictionary<string, string> dicSetup, Dictionary<string, string> dicModels, Dictionary<string, string> dicTags, Dictionary<string, string> dicVariables,
            Dictionary<string, string> dicUnitsTypes, Dictionary<string, string> dicUnits, Dictionary<string, string> dicSections, Dictionary<string, string> dicBadDataSlices,
            Dictionary<string, string> dicBadDataSliceTags, Dictionary<string, string> dicPatterns, Dictionary<string, string> dicPatternTags,
            string sDelimiter, string sConditionModels, string sConditionVariables)
        {
            // A version mismatch leaves sRet non-empty, so the loop below exits before the first
            // table.
            string sRet = AOLSystemHelper.CheckVersion(fVer, iBuildNumber);
            try
            {
                Dictionary<string, string>[] arrDic = { dicSetup, dicModels, dicTags, dicVariables, dicUnitsTypes, dicUnits, dicSections, dicBadDataSlices, dicBadDataSliceTags, dicPatterns, dicPatternTags };
                string[] arrOrder = AOLSystemHelper.GetDumpOrder();
                foreach (string sTableU in arrTables ?? AOLSystemHelper.GetTablesForDump(eType))
                {
                    if (sRet != "")
                        break;
                    // The position in the dump order picks the field dictionary: index 2 is Tags,
                    // so dicTags limits its columns; tables past the eleventh position get no
                    // restriction.
                    int i = Array.FindIndex(arrOrder, t => t.Equals(sTableU, StringComparison.OrdinalIgnoreCase));
                    // A table outside the dump order is looked up by name in dicAOLTableInfo; an
                    // unknown name makes First throw, and the catch turns that into the error
                    // text.
                    string sTable = i >= 0 ? arrOrder[i] : AOLSystemHelper.dicAOLTableInfo.Keys.First(t => t.Equals(sTableU, StringComparison.OrdinalIgnoreCase));
                    Dictionary<string, string> dic = i >= 0 && i < arrDic.Length ? arrDic[i] : null;
                    sRet = AOLSystemHelper.TextColumnsForDump(sTable, dic?.Keys.Concat(dic.Values).ToList(), out List<string> lstCol);
                    if (sRet != "")
                        break;
                    string sCondition = sTable == "Models" ? sConditionModels : sTable == "Variables" ? sConditionVariables : "";
                    string sKey = AOLSystemHelper.dicAOLTableInfo[sTable].KeyField;
                    // Example: columns TID and TagName of Tags with key TID and an empty sOrderBy
                    // give SELECT [TID], [TagName] FROM textTags ORDER BY [TID]; a condition is
                    // appended right after the table name with its doubled quotes made single.
                    string sCommand = "SELECT " + String.Join(", ", lstCol.Select(c => "[" + c + "]")) + " FROM text" + sTable + (sCondition ?? "").Replace("''", "'")
                        + (sOrderBy != "" ? " ORDER BY " + sOrderBy : sKey != "" ? " ORDER BY [" + sKey + "]" : "");
                    // The target file is named after the upper-cased table name, and the header
                    // line holds each column in double quotes, joined by sDelimiter.
                    sRet = xConfigObj.Table2TxtFile(sPw, sTableU.ToUpperInvariant(), sSchemaIni, sCommand, sClientFolderName, String.Join(sDelimiter, lstCol.Select(c => "\"" + c + "\"")));
                }
            }
            catch (Exception xe)
            {
                sRet = xe.Message + Environment.NewLine + xe.StackTrace;
            }
            if (sRet.Length > 0)
                sRet = sRet + Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }

        // Formulas refer to tags as [TID]; in a text table they are turned into [TagName].
        // Defaults: textTags, Formula, TID; all records; tag names read from Tags. lstKeysConverted gets the keys changed.
        public string FormulaI2SInTextTable(IAOLConfig xConfigObj, Dictionary<int, string> dicTIDTagName, string sTextTableName, string sFormulaField, string sKeyField,
            List<string> lstKeysToConvert, List<string> lstKeysConverted)
        {
            string sRet = "";
            DataTable rs = null;
            try
            {
                // Empty arguments fall back to the defaults.
                sTextTableName = sTextTableName == "" ? "textTags" : sTextTableName;
                sFormulaField = sFormulaField == "" ? "Formula" : sFormulaField;
                sKeyField = sKeyField == "" ? "TID" : sKeyField;
                if (dicTIDTagName == null)
                {
                    // Without a map, every tag is read from Tags; a duplicate TID makes
                    // ToDictionary throw into the catch.
                    sRet = xConfigObj.GetCliRS(Pw, "SELECT TID, TagName FROM Tags", out rs);
                    if (sRet != "")
                        goto LABEL_END_OF_TRY;
                    dicTIDTagName = rs.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r["TID"]), r => Convert.ToString(r["TagName"]));
                    rs.Dispose();
                }
                sRet = xConfigObj.GetCliRS(Pw, "SELECT [" + sKeyField + "], [" + sFormulaField + "] FROM " + sTextTableName + " WHERE NOT [" + sFormulaField + "] IS NULL", out rs);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                List<string> lstCmd = new List<string>();
                foreach (DataRow r in rs.Rows)
                {
                    string sKey = Convert.ToString(r[0]), sFormula = Convert.ToString(r[1]);
                    // Keys are compared as strings with exact case; a null list converts every
                    // row.
                    if (lstKeysToConvert != null && !lstKeysToConvert.Contains(sKey))
                        continue;
                    // Only bracketed digit runs change: "[12]*[7]" with 12 mapped to FI100 and 7
                    // unknown becomes "[FI100]*[7]"; a digit run too long for int makes Parse
                    // throw.
                    string sNew = Regex.Replace(sFormula, @"\[(\d+)\]", m => dicTIDTagName.TryGetValue(int.Parse(m.Groups[1].Value), out string sName) ? "[" + sName + "]" : m.Value);
                    // An unchanged formula produces no command and no entry in lstKeysConverted.
                    if (sNew == sFormula)
                        continue;
                    // Single quotes are doubled in both the formula and the key so they stay
                    // inside the SQL literals.
                    lstCmd.Add("UPDATE " + sTextTableName + " SET [" + sFormulaField + "] = '" + sNew.Replace("'", "''") + "' WHERE [" + sKeyField + "] = '" + sKey.Replace("'", "''") + "'");
                    lstKeysConverted?.Add(sKey);
                }
                if (lstCmd.Count > 0)
                    sRet = xConfigObj.ExecuteCommands(Pw, lstCmd.ToArray());
            }
            catch (Exception xe)
            {
                sRet = xe.Message + Environment.NewLine + xe.StackTrace;
            }
        // Early exits jump here so the record set is disposed on every path.
        LABEL_END_OF_TRY:
            rs?.Dispose();
            if (sRet.Length > 0)
                sRet = sRet + Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }

        public static string AddToDicStringStringIfNotThereYet(ref Dictionary<string, string> dic, string sKey, string sValue)
        {
            // A null dictionary is created even when the key then proves null; an existing key
            // keeps its first value.
            if (dic == null)
                dic = new Dictionary<string, string>();
            if (sKey == null)
                return String.Format(AOLLocalization.Properties.Resources.NotFound, "key");
            if (!dic.ContainsKey(sKey))
                dic.Add(sKey, sValue);
            return "";
        }
    }
}

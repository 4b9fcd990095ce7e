/*
 * Reads, through SQLDBUtils, the record sets a publish needs. It compares the tags and signals
 * referenced here with maps of the target project, relinks signals where it can, and writes a
 * received table dump to a text file. Every public method returns an empty string on success or an
 * error text ending in the routine name. CheckConflictsBeforePublish runs CheckSignals once for
 * project-wide signals and once for the mapped model's signals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using AOLLocalization.Properties;

namespace AOLUtils
{
    // Reads what publishing a model to another AOL project takes, checks it against that project, and takes in dumped tables.
    public static class PublishUtils
    {
        /// <summary>
        /// Appends the routine name only to non-empty text, so success stays "".
        /// </summary>
        private static string Err(string s, string sRoutine)
        {
            return s.Length == 0 ? s : s + "\r\nRoutine=PublishUtils." + sRoutine;
        }

        /// <summary>
        /// Fills arrRS in the same order as arrSQL and stops at the first failing query, leaving
        /// later slots null.
        /// </summary>
        private static string GetRSs(SqlConnection cn, string[] arrSQL, DataTable[] arrRS)
        {
            for (int i = 0; i < arrSQL.Length; i++)
            {
                string sRet = SQLDBUtils.GetCliRS(cn, arrSQL[i], out arrRS[i]);
                if (sRet != "")
                    return sRet;
            }
            return "";
        }

        public static string GetCustomUOMRSs(SqlConnection cn, out DataTable rsUnitsTypes, out DataTable rsUnits)
        {
            DataTable[] a = new DataTable[2];
            // Only removable units and the types that have at least one removable unit are read.
            string sRet = GetRSs(cn, new[] { "SELECT * FROM UnitsTypes WHERE ID IN (SELECT TypeID FROM Units WHERE Removable = 1) ORDER BY ID",
                "SELECT * FROM Units WHERE Removable = 1 ORDER BY TypeID, UID" }, a);
            rsUnitsTypes = a[0];
            rsUnits = a[1];
            return Err(sRet, "GetCustomUOMRSs");
        }

        public static string GetSetupModelsRSs(SqlConnection cn, int iMID, out DataTable rsSetup, out DataTable rsModels)
        {
            DataTable[] a = new DataTable[2];
            // Setup is read whole; Models is read only for the given model.
            string sRet = GetRSs(cn, new[] { "SELECT * FROM Setup", "SELECT * FROM Models WHERE MID = " + iMID.ToString() }, a);
            rsSetup = a[0];
            rsModels = a[1];
            return Err(sRet, "GetSetupModelsRSs");
        }

        public static string GetCRJXandSigTIDMIDsRSs(SqlConnection cn, int iMID, out DataTable rsSigTIDMIDs, out DataTable rsCaseScripts, out DataTable rsReadSupScripts, out DataTable rsJournals, out DataTable rsXFiles)
        {
            string[] arrTable = { "SigTIDMIDs", "CaseScripts", "ReadSupScripts", "Journals", "XFiles" };
            DataTable[] a = new DataTable[arrTable.Length];
            // Each of the five tables is filtered by the same MID, and the results are assigned in
            // arrTable order.
            string sRet = GetRSs(cn, arrTable.Select(t => "SELECT * FROM " + t + " WHERE MID = " + iMID.ToString()).ToArray(), a);
            rsSigTIDMIDs = a[0];
            rsCaseScripts = a[1];
            rsReadSupScripts = a[2];
            rsJournals = a[3];
            rsXFiles = a[4];
            return Err(sRet, "GetCRJXandSigTIDMIDsRSs");
        }

        // Tags the mapped model refers to must agree (type, device) with same-named tags of the target project; a signal
        // whose tag differs from the target's is pointed at the local tag of the target's name when there is one.
        public static string CheckConflictsBeforePublish(SqlConnection cn, string sMappedModelName, HashSet<int> hsTIDReferenedByMappedModel,
            Dictionary<string, Tuple<string, short, string, string>> dicAOLTagNameUTagTypeDeviceDS, Dictionary<string, Tuple<string, bool>> dicAOLPWSigNameTagNameU,
            Dictionary<string, Dictionary<string, Tuple<string, bool>>> dicAOLMWModelNameUSigNameTagNameU, HashSet<string> hsSigTagnameUInAOLNotInUse,
            out List<string> lstMessage, out bool bPWSigTagRenamed, out bool bMWSigTagRenamed, out Dictionary<string, int> dicPDReferredTagnameUTID)
        {
            lstMessage = new List<string>();
            bPWSigTagRenamed = false;
            bMWSigTagRenamed = false;
            dicPDReferredTagnameUTID = new Dictionary<string, int>();
            DataTable rsTags = null, rsModel = null;
            string sRet = "";
            try
            {
                sRet = SQLDBUtils.GetCliRS(cn, "SELECT TID, TagName, TagType, CIMIODevice FROM Tags", out rsTags);
                if (sRet != "") goto Done;
                // A duplicate TID would make ToDictionary throw, which ends in the catch below.
                Dictionary<int, DataRow> dicTID = rsTags.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r["TID"]));
                // Tags are keyed by uppercased name. When names repeat, the first row's TID wins.
                Dictionary<string, int> dicNameUTID = rsTags.Rows.Cast<DataRow>().GroupBy(r => Convert.ToString(r["TagName"]).ToUpperInvariant()).ToDictionary(g => g.Key, g => Convert.ToInt32(g.First()["TID"]));
                // A null set is treated as empty.
                foreach (int iTID in hsTIDReferenedByMappedModel ?? new HashSet<int>())
                {
                    // Referenced TIDs with no Tags row are skipped silently.
                    if (!dicTID.TryGetValue(iTID, out DataRow r))
                        continue;
                    string sNameU = Convert.ToString(r["TagName"]).ToUpperInvariant();
                    // Every referenced tag found here is recorded, whether or not the target has
                    // it.
                    dicPDReferredTagnameUTID[sNameU] = iTID;
                    if (dicAOLTagNameUTagTypeDeviceDS != null && dicAOLTagNameUTagTypeDeviceDS.TryGetValue(sNameU, out var t))
                    {
                        // A null TagType counts as 0.
                        short iType = r["TagType"] == DBNull.Value ? (short)0 : Convert.ToInt16(r["TagType"]);
                        string sDevice = Convert.ToString(r["CIMIODevice"]);
                        // Type must match exactly, while the device is compared ignoring case. A
                        // mismatch only adds a message and is not an error.
                        if (iType != t.Item2 || !String.Equals(sDevice, t.Item3, StringComparison.OrdinalIgnoreCase))
                            lstMessage.Add(String.Format(CultureInfo.InvariantCulture, "Tag {0}: type {1}, device {2} here; type {3}, device {4}, data source {5} in the target.", t.Item1, iType, sDevice, t.Item2, t.Item3, t.Item4));
                    }
                }
                // Project-wide signals use an empty MID filter.
                sRet = CheckSignals(cn, "SigTIDs", "", dicAOLPWSigNameTagNameU, hsSigTagnameUInAOLNotInUse, dicTID, dicNameUTID, lstMessage, out bPWSigTagRenamed);
                if (sRet != "") goto Done;
                // Model signals are checked only when the target has a map for the model's
                // uppercased name.
                if (dicAOLMWModelNameUSigNameTagNameU != null && dicAOLMWModelNameUSigNameTagNameU.TryGetValue((sMappedModelName ?? "").ToUpperInvariant(), out var dicMW))
                {
                    sRet = SQLDBUtils.GetCliRS(cn, "SELECT MID FROM Models WHERE ModelName = '" + StringUtils.ToDBReadyString(sMappedModelName) + "'", out rsModel);
                    if (sRet != "") goto Done;
                    // Exactly one Models row must match. Zero or several rows give a NotFound
                    // message.
                    if (rsModel.Rows.Count == 1)
                        sRet = CheckSignals(cn, "SigTIDMIDs", " AND MID = " + Convert.ToInt32(rsModel.Rows[0]["MID"]).ToString(), dicMW, hsSigTagnameUInAOLNotInUse, dicTID, dicNameUTID, lstMessage, out bMWSigTagRenamed);
                    else
                        lstMessage.Add(String.Format(Resources.NotFound, sMappedModelName));
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
        // Both the success path and the error path reach here, so the tables are always disposed.
        Done:
            rsTags?.Dispose();
            rsModel?.Dispose();
            return Err(sRet, "CheckConflictsBeforePublish");
        }

        private static string CheckSignals(SqlConnection cn, string sTable, string sAndMID, Dictionary<string, Tuple<string, bool>> dicSigNameTagNameU, HashSet<string> hsNotInUse,
            Dictionary<int, DataRow> dicTID, Dictionary<string, int> dicNameUTID, List<string> lstMessage, out bool bRenamed)
        {
            bRenamed = false;
            // With no target map, nothing is checked and bRenamed stays false.
            if (dicSigNameTagNameU == null)
                return "";
            // "WHERE 1 = 1" lets sAndMID add " AND MID = n" or nothing.
            string sRet = SQLDBUtils.GetCliRS(cn, "SELECT SigName, TID, IsOutput FROM " + sTable + " WHERE 1 = 1" + sAndMID, out DataTable rs);
            if (sRet != "")
                return sRet;
            List<string> lstCmd = new List<string>();
            foreach (DataRow r in rs.Rows)
            {
                string sSig = Convert.ToString(r["SigName"]);
                // Signals the target lacks, or whose target tag is in hsNotInUse, are skipped.
                if (!dicSigNameTagNameU.TryGetValue(sSig, out var t) || (hsNotInUse != null && hsNotInUse.Contains(t.Item1)))
                    continue;
                // A null TID becomes 0. If no tag has TID 0, sLocalU is "" and never equals a
                // target name.
                int iTID = r["TID"] == DBNull.Value ? 0 : Convert.ToInt32(r["TID"]);
                string sLocalU = dicTID.TryGetValue(iTID, out DataRow rt) ? Convert.ToString(rt["TagName"]).ToUpperInvariant() : "";
                // A direction mismatch is reported even when the tags agree.
                if (r["IsOutput"] != DBNull.Value && Convert.ToBoolean(r["IsOutput"]) != t.Item2)
                    lstMessage.Add(String.Format("Signal {0} is {1} here and {2} in the target.", sSig, Convert.ToBoolean(r["IsOutput"]) ? "an output" : "an input", t.Item2 ? "an output" : "an input"));
                // t.Item1 is compared with an uppercased local name. For local tag fic101,
                // "FIC101" equals "FIC101" and nothing changes.
                if (sLocalU == t.Item1)
                    continue;
                // If a local tag has the target's tag name, the signal is relinked to it.
                // Otherwise the difference is only reported.
                if (dicNameUTID.TryGetValue(t.Item1, out int iNewTID))
                {
                    // sAndMID limits the update to the model's rows when checking SigTIDMIDs.
                    lstCmd.Add("UPDATE " + sTable + " SET TID = " + iNewTID.ToString() + " WHERE SigName = '" + StringUtils.ToDBReadyString(sSig) + "'" + sAndMID);
                    lstMessage.Add(String.Format("Signal {0} now uses tag {1} (was {2}).", sSig, t.Item1, sLocalU));
                }
                else
                    lstMessage.Add(String.Format("Signal {0} uses tag {1} here and {2} in the target.", sSig, sLocalU, t.Item1));
            }
            rs.Dispose();
            if (lstCmd.Count > 0)
            {
                // All relinks run as one batch after the loop, so no writes interleave with the
                // read.
                sRet = SQLDBUtils.ExecuteCommands(cn, lstCmd.ToArray());
                // bRenamed is true only when the batch succeeded.
                bRenamed = sRet == "";
            }
            return sRet;
        }

        // Writes one dumped table to <sWorkDirTop>\<sClientFolderName>\<sTableName>.txt (header line + records) and tells which
        // of its fields the current text table takes (arrFldToLoad) with their data types (arrDTypeToLoad).
        public static string PutDump(string sWorkDirTop, string sClientFolderName, string sTableName, string sDelimiter, string sFileContent, string sVer,
            ref string[] arrFld, ref string[] arrFldToLoad, ref string[] arrDTypeToLoad)
        {
            string sRet = "";
            try
            {
                string[] arrVer = (sVer ?? "").Split('.'); // 38.0 or 38.0.<build>
                // Only major.minor is parsed; a "38.0.<build>" string is read as 38.0. A null,
                // unparsable or newer version is rejected before anything is written.
                if (!float.TryParse(arrVer.Length > 1 ? arrVer[0] + "." + arrVer[1] : arrVer[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float fVer) || fVer > VersionHelper.InternalVersionInFloat)
                    return Err(String.Format(Resources.NotFound, "Version " + sVer), "PutDump");
                List<string> lstLine = (sFileContent ?? "").Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None).ToList();
                // If no "Table-<name>" line exists, iTable is -1, RemoveRange removes nothing and
                // the whole content is treated as the table.
                int iTable = lstLine.FindIndex(l => l.Trim().Equals("Table-" + sTableName, StringComparison.OrdinalIgnoreCase));
                lstLine.RemoveRange(0, iTable + 1); // a dump as GetDump gives it: header line, blank line, Table-<name>, table
                // A line that repeats the table name is dropped, so the header comes first.
                if (lstLine.Count > 0 && lstLine[0].Trim().Equals(sTableName, StringComparison.OrdinalIgnoreCase))
                    lstLine.RemoveAt(0);
                if (lstLine.Count == 0 || lstLine[0].Trim() == "")
                    return Err(Resources.FileHeaderCannotBeBlank, "PutDump");
                // The header is split on sDelimiter, with spaces and quotes trimmed:
                // "TID","TagName" with a comma delimiter gives TID and TagName.
                arrFld = lstLine[0].Split(new[] { sDelimiter }, StringSplitOptions.None).Select(s => s.Trim().Trim('"')).ToArray();
                AOLTableInfo ti = null;
                // The "text" + table name entry is preferred, with the plain table name as
                // fallback.
                if (!AOLSystemHelper.dicAOLTableInfo.TryGetValue("text" + sTableName, out ti))
                    AOLSystemHelper.dicAOLTableInfo.TryGetValue(sTableName, out ti);
                // Without table info every field is loaded. Otherwise only fields the table info
                // knows are loaded, ignoring case, in header order.
                List<string> lstLoad = arrFld.Where(f => ti == null || ti.dicAOLFieldInfo.ContainsKey(f)).ToList();
                arrFldToLoad = lstLoad.ToArray();
                // Types follow lstLoad's order, so arrDTypeToLoad[i] belongs to arrFldToLoad[i].
                // Fields of unknown tables default to NVARCHAR(255).
                arrDTypeToLoad = lstLoad.Select(f => ti == null ? "NVARCHAR(255)" : ti.dicAOLFieldInfo[f].SqlType).ToArray();
                string sDir = Path.Combine(sWorkDirTop, sClientFolderName);
                Directory.CreateDirectory(sDir);
                // The lines before the header are not written, and trailing line breaks are
                // trimmed from the file.
                sRet = FileFolderUtils.PutFileContent(Path.Combine(sDir, sTableName + ".txt"), String.Join("\r\n", lstLine).TrimEnd('\r', '\n'));
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
            return Err(sRet, "PutDump");
        }
    }
}

/*
 * Wraps SqlClient access to LocalDB database files for the configuration, run-info, distance and
 * variable-list databases, returning an empty string on success and error text (message, stack
 * trace and often the SQL) otherwise. A file is first registered in m_dicDataFileDBName by
 * AttachDB, which only records the database name that GetConnectionString later puts into the
 * connection string, and OpenConnection hands the caller a connection it must release with
 * CloseDBConnection. Delimited text files are written and read by this class's own routines and
 * loaded with parameterised inserts. The models, tags and variables sections run post-import
 * repairs and consistency checks as SQL commands through ExecuteNonQuery and ExecuteCommands.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AOLLocalization.Properties;

namespace AOLUtils
{
    // The configuration database (and the run-info, distance and variable-list databases) through SqlClient.
    public static class SQLDBUtils
    {
        // Indexed by (int)DataToIncludeEnum.
        public static string[] m_DatasetTableNameList = { "DatasetAll", "DatasetPerHour", "DatasetPerDay", "DatasetYYAllData", "DatasetYYSetpointsOnly" };
        public static string[] m_DatasetFileNameList = { "DatasetAll.txt", "DatasetPerHour.txt", "DatasetPerDay.txt", "DatasetYYAllData.txt", "DatasetYYSetpointsOnly.txt" };
        public static string[] m_NormalizedTableNameList = { "NormalizedAll", "NormalizedPerHour", "NormalizedPerDay", "NormalizedYYAllData", "NormalizedYYSetpointsOnly" };
        public static string[] m_NormalizedFileNameList = { "NormalizedAll.txt", "NormalizedPerHour.txt", "NormalizedPerDay.txt", "NormalizedYYAllData.txt", "NormalizedYYSetpointsOnly.txt" };
        public static string[] m_DistanceTableNameList = { "DistanceAll", "DistancePerHour", "DistancePerDay", "DistanceYYAllData", "DistanceYYSetpointsOnly" };
        public static string[] m_DistanceFileNameList = { "DistanceAll.txt", "DistancePerHour.txt", "DistancePerDay.txt", "DistanceYYAllData.txt", "DistanceYYSetpointsOnly.txt" };
        /// <summary>
        /// The two YY entries reuse MaxEpsilonAll, so unlike the other lists this one has no field
        /// of its own for those indexes.
        /// </summary>
        public static string[] m_MaxEpsilonFieldNameList = { "MaxEpsilonAll", "MaxEpsilonPerHour", "MaxEpsilonPerDay", "MaxEpsilonAll", "MaxEpsilonAll" };

        // Attached database files (full path) -> database name.
        public static Dictionary<string, string> m_dicDataFileDBName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Tables linked from another database file (CreateAttachedJetTable): table -> (external file, external table).
        public static Dictionary<string, Tuple<string, string>> m_dicLinkedTable = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
        // cleared by ClearConfig; the signal list SigTIDs stays, so that the signal tags can be added again (AddSignalTags)
        public static string[] m_ConfigTables = { "Tags", "Variables", "Models", "Sections", "SigTIDMIDs", "DCRuns", "Snapshots", "ResultSets",
            "RunSequences", "ModelRunInputs", "Forms", "ImageDisplay", "GridDisplay", "FormDynamicModelBaseline", "Journals", "ReadSupScripts", "CaseScripts",
            "XFiles", "Patterns", "PatternTags", "BadDataSlices", "BadDataSliceTags", "ChangeLogs", "TagVals" };
        /// <summary>
        /// Invariant 24-hour format with milliseconds, used for DateTime values written to text
        /// tables.
        /// </summary>
        public const string kDTFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Every catch block here reports through this, so error texts carry the stack trace as
        /// well as the message.
        /// </summary>
        static string Err(Exception ex) { return ex.Message + "\r\n" + ex.StackTrace; }

        #region databases and connections
        public static string GetConnectionString(string sDataFilePathName)
        {
            // The registry is keyed by full path, case-insensitively, so relative or differently
            // cased spellings of one file find the same entry.
            string sFull = Path.GetFullPath(sDataFilePathName);
            string sDBName;
            lock (m_dicDataFileDBName)
            {
                // An unregistered file falls back to its base name as catalog: Data\Config.mdf
                // gives Initial Catalog=Config.
                if (!m_dicDataFileDBName.TryGetValue(sFull, out sDBName)) sDBName = Path.GetFileNameWithoutExtension(sFull);
            }
            return "Data Source=(LocalDB)\\MSSQLLocalDB;AttachDbFilename=" + sFull + ";Initial Catalog=" + sDBName + ";Integrated Security=True";
        }

        public static string GetDBNameByProjectNameDataFileFullName(string sProjectName, string sDataFileFullName, out string sDBName)
        {
            // Any character other than an ASCII letter, digit or underscore becomes an underscore:
            // project "My Plant" with file Run-Info.mdf gives My_Plant_Run_Info. The method never
            // fails.
            sDBName = Regex.Replace(sProjectName + "_" + Path.GetFileNameWithoutExtension(sDataFileFullName), @"[^A-Za-z0-9_]", "_");
            return "";
        }

        // Makes the database file from the schema file when it does not exist yet; SQL Server's log file, which SQLite does not
        // use, is made empty (as SQL Server rebuilds a missing one) so that the code copying and deleting it finds it.
        public static string CreateSqlDBFromDBNameUExistingFiles(string sDBName, string sDataFilePathName, string sLogFilePathName)
        {
            string sRet = "";
            try
            {
                // The empty log file is made even when the data file already exists, as this step
                // comes before that check.
                if (!string.IsNullOrEmpty(sLogFilePathName) && !File.Exists(sLogFilePathName))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sLogFilePathName)));
                    File.WriteAllBytes(sLogFilePathName, new byte[0]);
                }
                // An existing data file is left as it is: the schema is not run again and the name
                // is not registered here.
                if (File.Exists(sDataFilePathName)) return "";
                string sSchemaFile = Path.Combine(AppContext.BaseDirectory, "AOLConfigDB.sql");
                // The schema script is looked for beside the running application, not in the
                // project folder.
                if (!File.Exists(sSchemaFile)) return string.Format(Resources.RequiredFileDoesNotExist, sSchemaFile);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sDataFilePathName)));
                // Registering first makes the connection string below carry sDBName as Initial
                // Catalog instead of the file's base name.
                sRet = AttachDB(sDBName, sDataFilePathName, sLogFilePathName);
                if (sRet != "") return sRet;
                using (SqlConnection cn = new SqlConnection(GetConnectionString(sDataFilePathName)))
                {
                    cn.Open();
                    // The whole schema file runs as one command text.
                    using (SqlCommand cmd = new SqlCommand(File.ReadAllText(sSchemaFile), cn))
                        cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                sRet = Err(ex);
            }
            return sRet;
        }

        /// <summary>
        /// Only records the file-to-name pair under the registry lock, replacing any earlier name
        /// for the same file; no server call is made and the result is always empty.
        /// </summary>
        public static string AttachDB(string sDBName, string sDataFilePathName, string sLogFilePathName)
        {
            lock (m_dicDataFileDBName)
                m_dicDataFileDBName[Path.GetFullPath(sDataFilePathName)] = sDBName;
            return "";
        }

        public static string CreateSqlDBFromProjectNameDCRNameExistingFiles(string sProjectName, string sDCRName, string sDataFilePathName, string sLogFilePathName)
        {
            // The name is built from project, DCR name and file: project P, DCR D and Distance.mdf
            // give P_D_Distance.
            GetDBNameByProjectNameDataFileFullName(sProjectName + "_" + sDCRName, sDataFilePathName, out string sDBName);
            // the product's Distance.mdf template is shipped empty: the database is made from the schema in its place
            if (File.Exists(sDataFilePathName) && new FileInfo(sDataFilePathName).Length == 0) File.Delete(sDataFilePathName);
            string sRet = CreateSqlDBFromDBNameUExistingFiles(sDBName, sDataFilePathName, sLogFilePathName);
            // Registered again here because CreateSqlDBFromDBNameUExistingFiles returns early
            // without registering when the data file already exists.
            return sRet != "" ? sRet : AttachDB(sDBName, sDataFilePathName, sLogFilePathName);
        }

        public static string ConnectToDBByProjectNameDCRNameDataFilePathName(string sProjectName, string sDCRName, string sDataFilePathName, out SqlConnection cn)
        {
            GetDBNameByProjectNameDataFileFullName(sProjectName + "_" + sDCRName, sDataFilePathName, out string sDBName);
            // Registered with no log file before opening, so the connection uses the derived name;
            // the caller owns cn and closes it.
            AttachDB(sDBName, sDataFilePathName, "");
            return OpenConnection(sDataFilePathName, out cn);
        }

        /// <summary>
        /// Same as the DCR variant, but the name comes from the project and the file alone.
        /// </summary>
        public static string ConnectToDBByProjectNameDataFilePathName(string sProjectName, string sDataFilePathName, out SqlConnection cn)
        {
            GetDBNameByProjectNameDataFileFullName(sProjectName, sDataFilePathName, out string sDBName);
            AttachDB(sDBName, sDataFilePathName, "");
            return OpenConnection(sDataFilePathName, out cn);
        }

        static string OpenConnection(string sDataFilePathName, out SqlConnection cn)
        {
            cn = null;
            // A missing file is reported before any connection attempt; cn stays null on every
            // failure path.
            if (!File.Exists(sDataFilePathName)) return string.Format(Resources.FileDoesNotExistOnServerMachine, sDataFilePathName);
            try
            {
                cn = new SqlConnection(GetConnectionString(sDataFilePathName));
                cn.Open();
                return "";
            }
            catch (Exception ex)
            {
                cn = null;
                return Err(ex);
            }
        }

        public static string DetachDBAfterCNClosureAndConfirmByProjectNameDataFilePathName(string sProjectName, string sDataFilePathName)
        {
            try
            {
                // Empties every connection pool of the process, not only this file's, and then
                // forgets the file's registered name; nothing is sent to the server.
                SqlConnection.ClearAllPools();
                lock (m_dicDataFileDBName)
                    m_dicDataFileDBName.Remove(Path.GetFullPath(sDataFilePathName));
                return "";
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        public static string CloseDBConnection(ref SqlConnection cn, bool bDispose)
        {
            try
            {
                // A null connection is accepted; with bDispose false the object is only closed and
                // can be reopened, with true the caller's variable is set to null through ref.
                if (cn == null) return "";
                if (cn.State != ConnectionState.Closed) cn.Close();
                if (bDispose)
                {
                    cn.Dispose();
                    cn = null;
                }
                return "";
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        // The run-info database beside the configuration database; opens RunInfoDBUtils.m_cnRunInfoDBSQL.
        public static string CreateRunInfoDB(string sProjectName, string sProjectTopDir)
        {
            string sFile = Path.Combine(sProjectTopDir, FileNames.RunInfoDataFileName);
            GetDBNameByProjectNameDataFileFullName(sProjectName, sFile, out string sDBName);
            // The log file is the data file with extension .ldf, made empty if missing.
            string sRet = CreateSqlDBFromDBNameUExistingFiles(sDBName, sFile, Path.ChangeExtension(sFile, ".ldf"));
            if (sRet != "") return sRet;
            AttachDB(sDBName, sFile, "");
            // An already open shared connection is kept; a closed or broken one is disposed and
            // replaced by a fresh one in RunInfoDBUtils.m_cnRunInfoDBSQL.
            if (RunInfoDBUtils.m_cnRunInfoDBSQL != null && RunInfoDBUtils.m_cnRunInfoDBSQL.State == ConnectionState.Open) return "";
            CloseDBConnection(ref RunInfoDBUtils.m_cnRunInfoDBSQL, true);
            return OpenConnection(sFile, out RunInfoDBUtils.m_cnRunInfoDBSQL);
        }

        // Links table sTableName of database sExtDataFilePathName into sDataFilePathName: a working copy, written back by DropATable.
        public static string CreateAttachedJetTable(string sExtTableName, string sTableName, string sDataFilePathName, string sExtDataFilePathName, string sConnect)
        {
            string sRet = "";
            SqlConnection cnExt = null, cn = null;
            DataTable rs = null;
            try
            {
                // An empty external name means the table has the same name in both files.
                string sSrc = string.IsNullOrEmpty(sExtTableName) ? sTableName : sExtTableName;
                sRet = OpenConnection(sExtDataFilePathName, out cnExt);
                if (sRet != "") goto Done;
                sRet = GetCliRS(cnExt, "SELECT * FROM " + sSrc, out rs);
                if (sRet != "") goto Done;
                sRet = OpenConnection(sDataFilePathName, out cn);
                if (sRet != "") goto Done;
                List<string> lstCol = new List<string>();
                // Column types come from SqlTypeName on the DataTable's .NET types; keys, defaults
                // and nullability of the source are not carried over.
                foreach (DataColumn c in rs.Columns) lstCol.Add("[" + c.ColumnName + "] " + SqlTypeName(c.DataType));
                sRet = ExecuteNonQuery(cn, "CREATE TABLE " + sTableName + " (" + string.Join(", ", lstCol) + ")");
                if (sRet != "") goto Done;
                sRet = InsertRows(cn, sTableName, rs);
                if (sRet != "") goto Done;
                // The link is recorded only after the copy succeeded, so DropATable writes back
                // only tables that were fully created.
                lock (m_dicLinkedTable)
                    m_dicLinkedTable[sTableName] = Tuple.Create(sExtDataFilePathName, sSrc);
            }
            catch (Exception ex)
            {
                sRet = Err(ex);
            }
        // Reached on success, on failure and after an exception; both connections are closed and
        // disposed here.
        Done:
            CloseDBConnection(ref cn, true);
            CloseDBConnection(ref cnExt, true);
            return sRet;
        }

        static string SqlTypeName(Type t)
        {
            // E.g. short becomes INT, decimal FLOAT, and string, Guid or any unlisted type
            // NVARCHAR(MAX).
            if (t == typeof(int) || t == typeof(short) || t == typeof(byte)) return "INT";
            if (t == typeof(long)) return "BIGINT";
            if (t == typeof(bool)) return "BIT";
            if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) return "FLOAT";
            if (t == typeof(DateTime)) return "DATETIME";
            return "NVARCHAR(MAX)";
        }

        public static bool TableReady(SqlConnection cn, string sTableName, string sFieldName)
        {
            // True when the query runs, even on an empty table; a missing table or field, or any
            // other query error, gives false.
            return GetCliRS(cn, "SELECT TOP 1 " + sFieldName + " FROM " + sTableName, out DataTable rs) == "";
        }

        // Drops a table; a linked table's rows are first written back to the database it came from.
        public static string DropATable(SqlConnection cn, string sTableName)
        {
            string sRet = "";
            try
            {
                // A missing table or an empty name is not an error: nothing is done and an empty
                // string returned.
                if (string.IsNullOrEmpty(sTableName) || !TableReady(cn, sTableName, "*")) return "";
                Tuple<string, string> xLink;
                lock (m_dicLinkedTable)
                    m_dicLinkedTable.TryGetValue(sTableName, out xLink);
                if (xLink != null)
                {
                    SqlConnection cnExt = null;
                    // Write-back replaces the external table's whole content: its rows are deleted
                    // and this table's rows inserted, all columns matched by name.
                    sRet = GetCliRS(cn, "SELECT * FROM " + sTableName, out DataTable rs);
                    if (sRet == "") sRet = OpenConnection(xLink.Item1, out cnExt);
                    if (sRet == "") sRet = ExecuteNonQuery(cnExt, "DELETE FROM " + xLink.Item2);
                    if (sRet == "") sRet = InsertRows(cnExt, xLink.Item2, rs);
                    CloseDBConnection(ref cnExt, true);
                    // On a failed write-back the link is kept and the table is not dropped, so the
                    // drop can be repeated.
                    if (sRet != "") return sRet;
                    lock (m_dicLinkedTable)
                        m_dicLinkedTable.Remove(sTableName);
                }
                sRet = ExecuteNonQuery(cn, "DROP TABLE " + sTableName);
            }
            catch (Exception ex)
            {
                sRet = Err(ex);
            }
            return sRet;
        }

        public static string ToDotNetSize(SqlConnection cn)
        {
            // Shrinks the database the connection currently uses, named by cn.Database.
            return ExecuteNonQuery(cn, "DBCC SHRINKDATABASE ([" + cn.Database + "])");
        }
        #endregion

        #region queries and commands
        public static string GetCliRS(SqlConnection cn, string sSQL, out DataTable rs)
        {
            // The DataAdapter opens a closed connection for the fill and closes it again, and
            // leaves an open one open.
            rs = new DataTable();
            try
            {
                new SqlDataAdapter(sSQL, cn).Fill(rs);
                return "";
            }
            catch (Exception ex)
            {
                // On failure rs is null, so callers must check the return text or rs before using
                // it.
                rs.Dispose();
                rs = null;
                return Err(ex) + "\r\nSQL=" + sSQL;
            }
        }

        // Writes the added, changed and deleted rows of rs back to the table that sSQL selects.
        public static string CommitCliRS(SqlConnection cn, string sSQL, ref DataTable rs)
        {
            try
            {
                // SqlCommandBuilder derives INSERT, UPDATE and DELETE from the select, which needs
                // a primary key or unique column in sSQL's result for updates and deletes.
                SqlDataAdapter da = new SqlDataAdapter(sSQL, cn);
                new SqlCommandBuilder(da);
                da.Update(rs);
                // Row states are reset only after Update succeeded; on failure rs keeps its
                // pending changes.
                rs.AcceptChanges();
                return "";
            }
            catch (Exception ex)
            {
                return Err(ex) + "\r\nSQL=" + sSQL;
            }
        }

        public static string GetConfigInfo(SqlConnection cn, string sSQL, out object vFld)
        {
            vFld = null;
            try
            {
                // ExecuteScalar gives null when no row comes back; it is turned into DBNull.Value,
                // so callers see no row and a NULL value alike. On failure vFld stays null.
                using (SqlCommand cmd = new SqlCommand(sSQL, cn))
                    vFld = cmd.ExecuteScalar() ?? DBNull.Value;
                return "";
            }
            catch (Exception ex)
            {
                return Err(ex) + "\r\nSQL=" + sSQL;
            }
        }

        public static string ExecuteNonQuery(SqlConnection cn, string sSQL)
        {
            return ExecuteNonQuery(cn, sSQL, out int n);
        }

        public static string ExecuteNonQuery(SqlConnection cn, string sSQL, out int nRecordsAffected)
        {
            nRecordsAffected = 0;
            try
            {
                using (SqlCommand cmd = new SqlCommand(sSQL, cn))
                {
                    // A timeout of 0 lets long commands run without a time limit.
                    cmd.CommandTimeout = 0;
                    nRecordsAffected = cmd.ExecuteNonQuery();
                }
                return "";
            }
            catch (Exception ex)
            {
                return Err(ex) + "\r\nSQL=" + sSQL;
            }
        }

        public static string ExecuteCommands(SqlConnection cn, string[] arrCommand)
        {
            // A null array counts as nothing to run.
            return arrCommand == null ? "" : ExecuteCommandsEx(cn, arrCommand, 0, arrCommand.Length - 1);
        }

        public static string ExecuteCommandsEx(SqlConnection cn, string[] arrCommand, int iStart, int iStop)
        {
            // iStart below 0 is raised to 0 and iStop is inclusive and capped at the array end; 0
            // and Length - 1 run every command.
            for (int i = Math.Max(iStart, 0); i <= iStop && i < arrCommand.Length; i++)
            {
                // Blank entries are skipped; the first failure stops the loop and reports its
                // index, while commands already run stay applied, as there is no transaction.
                if (string.IsNullOrWhiteSpace(arrCommand[i])) continue;
                string sRet = ExecuteNonQuery(cn, arrCommand[i]);
                if (sRet != "") return sRet + "\r\nCommand index=" + i.ToString();
            }
            return "";
        }

        public static string CountRs(SqlConnection cn, string sSQL, out int nCount)
        {
            nCount = 0;
            string sRet = GetConfigInfo(cn, sSQL, out object v);
            // sSQL must yield one scalar; no row or NULL leaves nCount 0.
            if (sRet == "" && v != DBNull.Value) nCount = Convert.ToInt32(v);
            return sRet;
        }

        // Number of records that sSQL returns.
        public static string GetRSCount(SqlConnection cn, string sSQL, out int nCount)
        {
            nCount = 0;
            // Unlike CountRs this fetches all rows and counts them on the client.
            string sRet = GetCliRS(cn, sSQL, out DataTable rs);
            if (rs != null)
            {
                nCount = rs.Rows.Count;
                rs.Dispose();
            }
            return sRet;
        }

        public static string ConfirmCount(SqlConnection cn, string sSQLConfirm, int nExpected)
        {
            string sRet = CountRs(cn, sSQLConfirm, out int nCount);
            // Compared exactly; the message lists the found count, the query and the expected
            // count.
            if (sRet == "" && nCount != nExpected)
                sRet = string.Format(Resources.ThereAreOnlyRecordsInTableWhileRecordsAreExpected, nCount.ToString(), sSQLConfirm, nExpected.ToString());
            return sRet;
        }

        public static string ChangeAndConfirm(SqlConnection cn, string sSQLChange, string sSQLConfirm, int nExpected)
        {
            // Either statement may be empty: with no change it only confirms, with no confirm
            // query it only changes.
            if (!string.IsNullOrEmpty(sSQLChange))
            {
                string sRet = ExecuteNonQuery(cn, sSQLChange);
                if (sRet != "") return sRet;
            }
            return string.IsNullOrEmpty(sSQLConfirm) ? "" : ConfirmCount(cn, sSQLConfirm, nExpected);
        }

        // -1 when the table or field is not there.
        public static int GetNextID(SqlConnection cn, string sTableName, string sFieldName)
        {
            string sRet = GetConfigInfo(cn, "SELECT MAX(" + sFieldName + ") FROM " + sTableName, out object v);
            if (sRet != "") return -1;
            // An empty table or all-NULL field gives 1, MAX 41 gives 42, and a missing table or
            // field gives -1 through the error path.
            return v == DBNull.Value ? 1 : Convert.ToInt32(v) + 1;
        }

        public static string ConfirmRSCountsByCN(SqlConnection cn, string sVer, string sPw, string[] arrTable, int[] arrRSCount, bool bIsTextTable)
        {
            List<string> lstErr = new List<string>();
            for (int i = 0; i < arrTable.Length; i++)
            {
                // Empty table names and entries beyond arrRSCount are skipped; every mismatch is
                // collected instead of stopping at the first.
                if (string.IsNullOrEmpty(arrTable[i]) || arrRSCount == null || i >= arrRSCount.Length) continue;
                // With bIsTextTable the table name gets the prefix text, so Tags is checked as
                // textTags.
                string sRet = ConfirmCount(cn, "SELECT COUNT(*) AS MyCount FROM " + (bIsTextTable ? "text" : "") + arrTable[i], arrRSCount[i]);
                if (sRet != "") lstErr.Add(sRet);
            }
            return string.Join("\r\n", lstErr);
        }

        static string InsertRows(SqlConnection cn, string sTableName, DataTable rs)
        {
            List<string> lstCol = rs.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // Source and target columns are the DataTable's own column names, in order.
            return InsertRows(cn, sTableName, rs, lstCol, lstCol);
        }

        // Inserts rs's columns lstSrc into sTableName's columns lstDest (parameterised, one transaction).
        static string InsertRows(SqlConnection cn, string sTableName, DataTable rs, List<string> lstSrc, List<string> lstDest)
        {
            // An empty table returns before a transaction is begun.
            if (rs.Rows.Count == 0) return "";
            // Parameters @p0, @p1 and so on follow lstDest's order, and lstSrc[i] supplies the
            // value for lstDest[i].
            string sSQL = "INSERT INTO " + sTableName + " (" + string.Join(", ", lstDest.Select(s => "[" + s + "]")) + ") VALUES ("
                + string.Join(", ", lstDest.Select((s, i) => "@p" + i.ToString())) + ")";
            SqlTransaction tr = cn.BeginTransaction();
            try
            {
                foreach (DataRow r in rs.Rows)
                {
                    // Deleted rows are skipped, as their current values cannot be read.
                    if (r.RowState == DataRowState.Deleted) continue;
                    // Each command is enlisted in the transaction, which SqlClient requires while
                    // a transaction is pending on the connection.
                    using (SqlCommand cmd = new SqlCommand(sSQL, cn, tr))
                    {
                        for (int i = 0; i < lstSrc.Count; i++) cmd.Parameters.AddWithValue("@p" + i.ToString(), r[lstSrc[i]]);
                        cmd.ExecuteNonQuery();
                    }
                }
                tr.Commit();
                return "";
            }
            catch (Exception ex)
            {
                // Any failing row rolls back every row inserted before it, so the table is left as
                // it was.
                tr.Rollback();
                return Err(ex) + "\r\nSQL=" + sSQL;
            }
        }
        #endregion

        #region text files
        // Text table format: first line the column names, then one line per record; fields separated by the delimiter;
        // in text fields the delimiter and line breaks are replaced by AOLConstants' replacements; empty field = NULL.
        static string ToTextField(object v, string sDelimiter)
        {
            if (v == null || v == DBNull.Value) return "";
            // DateTime is tested before IFormattable because it implements that interface too and
            // would otherwise lose the fixed format.
            if (v is DateTime dt) return dt.ToString(kDTFormat, CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "1" : "0";
            // Double and float use the round-trip format R so the text reads back to the same
            // value; other numbers use their default invariant format.
            if (v is IFormattable f) return f.ToString(v is double || v is float ? "R" : null, CultureInfo.InvariantCulture);
            // Only line breaks written as CR LF are replaced, and the semicolon is escaped only
            // when it is the delimiter. An empty string becomes an empty field and so reads back
            // as NULL.
            string s = v.ToString().Replace("\r\n", AOLConstants.NewLineReplacement);
            return sDelimiter == AOLConstants.StringSemicolon ? s.Replace(AOLConstants.StringSemicolon, AOLConstants.SemicolonReplacement) : s;
        }

        static string FromTextField(string s, string sDelimiter)
        {
            // Undoes ToTextField's replacements; values stay strings and no type is restored.
            s = s.Replace(AOLConstants.NewLineReplacement, "\r\n");
            return sDelimiter == AOLConstants.StringSemicolon ? s.Replace(AOLConstants.SemicolonReplacement, AOLConstants.StringSemicolon) : s;
        }

        // sHeader (or, when it is empty and bColumnNames, the column names) as first line; then a line per record.
        static string WriteTextTable(DataTable rs, string sFilePathName, string sDelimiter, string sHeader, bool bColumnNames = true)
        {
            List<string> lstLine = new List<string>();
            // A given sHeader is written as it is, even when it does not match the columns.
            if (!string.IsNullOrEmpty(sHeader) || bColumnNames)
                lstLine.Add(string.IsNullOrEmpty(sHeader) ? string.Join(sDelimiter, rs.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) : sHeader);
            foreach (DataRow r in rs.Rows)
                lstLine.Add(string.Join(sDelimiter, r.ItemArray.Select(v => ToTextField(v, sDelimiter))));
            // Lines are joined by CR LF with no line break after the last one.
            StringBuilder sb = new StringBuilder(string.Join("\r\n", lstLine));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sFilePathName)));
            File.WriteAllText(sFilePathName, sb.ToString(), Encoding.UTF8);
            return "";
        }

        // Reads a text table (as WriteTextTable writes it) into a DataTable of string columns.
        static string ReadTextTable(string sFilePathName, string sDelimiter, out DataTable rs)
        {
            rs = null;
            if (!File.Exists(sFilePathName)) return string.Format(Resources.FileDoesNotExist, sFilePathName);
            // Splits on AOLConstants.StringArrayNewLine, so the line endings must match those the
            // writer used.
            string[] arrLine = File.ReadAllText(sFilePathName).Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
            if (arrLine.Length == 0 || arrLine[0].Trim() == "") return string.Format(Resources.FileIsEmpty, sFilePathName);
            rs = new DataTable();
            // Header names are trimmed of blanks and double quotes; every column is typed string.
            foreach (string sCol in arrLine[0].Split(new[] { sDelimiter }, StringSplitOptions.None)) rs.Columns.Add(sCol.Trim().Trim('"'), typeof(string));
            for (int i = 1; i < arrLine.Length; i++)
            {
                // Empty lines, such as a trailing one, are skipped.
                if (arrLine[i].Length == 0) continue;
                string[] arrF = arrLine[i].Split(new[] { sDelimiter }, StringSplitOptions.None);
                // A line with a different field count stops the read, leaving rs partly filled.
                if (arrF.Length != rs.Columns.Count)
                    return string.Format(Resources.LineContainsFieldsNotAsExpected, arrLine[i], arrF.Length.ToString(), rs.Columns.Count.ToString());
                DataRow r = rs.NewRow();
                for (int j = 0; j < arrF.Length; j++) r[j] = arrF[j] == "" ? (object)DBNull.Value : FromTextField(arrF[j], sDelimiter);
                rs.Rows.Add(r);
            }
            return "";
        }

        // The delimiter that a schema.ini section names (Format=Delimited(x) / TabDelimited / CSVDelimited).
        static string SchemaIniDelimiter(string sSchemaIni, string sDefault)
        {
            if (string.IsNullOrEmpty(sSchemaIni)) return sDefault;
            // Delimited(x) takes exactly one character, so Format=Delimited(|) gives |; it is
            // checked before the TabDelimited and CSVDelimited forms, and sDefault applies when
            // none matches.
            Match m = Regex.Match(sSchemaIni, @"Format\s*=\s*Delimited\((.)\)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
            if (Regex.IsMatch(sSchemaIni, @"Format\s*=\s*TabDelimited", RegexOptions.IgnoreCase)) return "\t";
            if (Regex.IsMatch(sSchemaIni, @"Format\s*=\s*CSVDelimited", RegexOptions.IgnoreCase)) return ",";
            return sDefault;
        }

        // "INSERT INTO T (a, b)" + "SELECT x, y" from a text table file.
        static string InsertFromTextTable(SqlConnection cn, string sFilePathName, string sDelimiter, string sInto, string sSelect, out int nRows)
        {
            nRows = 0;
            string sRet = ReadTextTable(sFilePathName, sDelimiter, out DataTable rs);
            if (sRet != "") return sRet;
            // Accepts T, T (a, b) or INSERT INTO T (a, b); group 1 is the table and group 2 the
            // optional column list.
            Match mInto = Regex.Match(sInto.Trim(), @"^(?:INSERT\s+INTO\s+)?([\w\[\]\.]+)\s*(?:\((.*)\))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!mInto.Success) return string.Format(Resources.UnexpectedOperator, sInto);
            // A missing select or one ending in * takes every file column; otherwise the leading
            // SELECT is stripped and the comma list, without brackets, names the file columns.
            List<string> lstSrc = string.IsNullOrWhiteSpace(sSelect) || sSelect.Trim().EndsWith("*") ? rs.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()
                : Regex.Replace(sSelect.Trim(), @"^SELECT\s+", "", RegexOptions.IgnoreCase).Split(',').Select(s => s.Trim().Trim('[', ']')).ToList();
            // Without a target column list the source names are used as target names; sInto T (a,
            // b) with SELECT x, y loads file column x into a and y into b.
            List<string> lstDest = mInto.Groups[2].Success ? mInto.Groups[2].Value.Split(',').Select(s => s.Trim().Trim('[', ']')).ToList() : lstSrc;
            // Every source column must exist in the file's header; the first missing one is
            // reported with the file name.
            foreach (string s in lstSrc)
                if (!rs.Columns.Contains(s)) return string.Format(Resources.NotFound, s + " (" + sFilePathName + ")");
            // nRows is set to the file's record count before inserting, so it is set even when the
            // insert fails.
            nRows = rs.Rows.Count;
            return InsertRows(cn, mInto.Groups[1].Value, rs, lstSrc, lstDest);
        }

        // The records of sSQL to a text file, as a bulk copy out writes them: a line per record, no column line (sHeader, if any, first);
        // the query is given as the server's export command quotes it: '' stands for '
        public static string ExecuteExportTableInfo2TxtFile(SqlConnection cn, string sSQL, string sFilePathName, string sDelimiter, string sHeader)
        {
            // Doubled single quotes are collapsed, and the file gets no column-name line.
            return ExportQuery(cn, sSQL.Replace("''", "'"), sFilePathName, sDelimiter, sHeader, false);
        }

        static string ExportQuery(SqlConnection cn, string sSQL, string sFilePathName, string sDelimiter, string sHeader, bool bColumnNames = true)
        {
            try
            {
                string sRet = GetCliRS(cn, sSQL, out DataTable rs);
                // Column names are written unless the caller asks otherwise.
                return sRet != "" ? sRet : WriteTextTable(rs, sFilePathName, sDelimiter, sHeader, bColumnNames);
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        // Dumps the records of sCommand to <sWorkDir>\<sTableName>.txt (with schema.ini beside it); [BBBBB] in sCommand names this database.
        public static string Table2TxtFileByCN(SqlConnection cn, string sTableName, string sSchemaIni, string sCommand, string sWorkDir, string sFileContentHeader)
        {
            try
            {
                Directory.CreateDirectory(sWorkDir);
                // schema.ini describes the files in the same folder; an empty sSchemaIni leaves
                // any existing one in place.
                if (!string.IsNullOrEmpty(sSchemaIni)) File.WriteAllText(Path.Combine(sWorkDir, AOLConstants.kSchemaIni), sSchemaIni);
                // [BBBBB] in a command stands for the configuration database it is run on
                string sSQL = string.IsNullOrWhiteSpace(sCommand) ? "SELECT * FROM " + sTableName : sCommand.Replace("[BBBBB]", "[" + cn.Database + "]");
                // The file is named after sTableName even when a custom command is run; the
                // delimiter is the schema.ini one, else the semicolon.
                return ExportQuery(cn, sSQL, Path.Combine(sWorkDir, sTableName + ".txt"), SchemaIniDelimiter(sSchemaIni, AOLConstants.StringSemicolon), sFileContentHeader);
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        // Loads <sWorkRoot>\<ClientFolderName>\<table>.txt into each table (text<table> when bIsTextTable), then runs arrCommand[i].
        public static string Files2TextTablesViaCN(SqlConnection cn, string sWorkRoot, string sVer, string sDelimiter, string sPw, ref string[] arrTable,
            ref string[] arrSchemaIni, ref string[] arrCommand, ref int[] arrRSCount, string ClientFolderName, bool bIsTextTable, Dictionary<string, List<string>> dicTableFieldsToLoad)
        {
            string sRet = "";
            try
            {
                string sDir = Path.Combine(sWorkRoot, ClientFolderName);
                // Resizing keeps existing counts and adds zeros, so every table index has a slot.
                if (arrRSCount == null || arrRSCount.Length < arrTable.Length) Array.Resize(ref arrRSCount, arrTable.Length);
                for (int i = 0; i < arrTable.Length; i++)
                {
                    if (string.IsNullOrEmpty(arrTable[i])) continue;
                    // A missing file stops the whole load; tables before it stay loaded.
                    string sFile = FileFolderUtils.FileInFolder(sDir, arrTable[i] + ".txt");
                    if (!File.Exists(sFile)) return string.Format(Resources.DumpedFileForTableTextNotFound, arrTable[i]);
                    string sTarget = (bIsTextTable ? "text" : "") + arrTable[i];
                    string sDelim = SchemaIniDelimiter(arrSchemaIni != null && i < arrSchemaIni.Length ? arrSchemaIni[i] : "", sDelimiter);
                    // The target is emptied before loading, so the load replaces its rows instead
                    // of appending.
                    sRet = ExecuteNonQuery(cn, "DELETE FROM " + sTarget);
                    if (sRet != "") return sRet;
                    string sSelect = "";
                    if (dicTableFieldsToLoad != null && dicTableFieldsToLoad.TryGetValue(arrTable[i], out List<string> lstFld) && lstFld.Count > 0)
                        sSelect = "SELECT " + string.Join(", ", lstFld);
                    // Substring(7) drops "SELECT " to give the target column list: fields A and B
                    // make the target T (A, B) and the select SELECT A, B.
                    sRet = InsertFromTextTable(cn, sFile, sDelim, sTarget + (sSelect == "" ? "" : " (" + sSelect.Substring(7) + ")"), sSelect, out int nRows);
                    if (sRet != "") return sRet;
                    // The count recorded is the file's record count, later checked against
                    // COUNT(*) of the target.
                    arrRSCount[i] = nRows;
                    // A table's own command runs right after that table is loaded, before the next
                    // table.
                    if (arrCommand != null && i < arrCommand.Length && !string.IsNullOrWhiteSpace(arrCommand[i]))
                    {
                        sRet = ExecuteNonQuery(cn, arrCommand[i]);
                        if (sRet != "") return sRet;
                    }
                }
                // All counts are confirmed at the end and mismatches are reported together.
                sRet = ConfirmRSCountsByCN(cn, sVer, sPw, arrTable, arrRSCount, bIsTextTable);
            }
            catch (Exception ex)
            {
                sRet = Err(ex);
            }
            return sRet;
        }

        // Writes sContent to <sWorkDir>\<sFileName> and inserts its records: INSERT INTO sInto sSelect FROM the file.
        public static string AddNewRsFromContentStringViaCN(SqlConnection cn, string sWorkDir, string sDelimiter, string sSchemaIni, string sFileName, string sContent, string sInto, string sSelect)
        {
            try
            {
                Directory.CreateDirectory(sWorkDir);
                string sFile = Path.Combine(sWorkDir, sFileName);
                // The content is written to disk and read back, so it must be in the text table
                // format with a column-name line.
                File.WriteAllText(sFile, sContent, Encoding.UTF8);
                if (!string.IsNullOrEmpty(sSchemaIni)) File.WriteAllText(Path.Combine(sWorkDir, AOLConstants.kSchemaIni), sSchemaIni);
                return InsertFromTextTable(cn, sFile, SchemaIniDelimiter(sSchemaIni, sDelimiter), sInto, sSelect, out int nRows);
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        // Runs a BULK INSERT (sStm) of sDataFile into sTableName and confirms the number of records loaded.
        public static string File2TableB(SqlConnection cn, string sWorkPath, string sStm, string sDataFile, string sTableName)
        {
            try
            {
                if (!File.Exists(sDataFile)) return string.Format(Resources.FileDoesNotExist, sDataFile);
                // Expected rows are the non-empty lines minus one header line: a header and 3
                // records expect 3 more rows than before.
                int nLines = File.ReadAllText(sDataFile).Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries).Length - 1;
                string sRet = CountRs(cn, "SELECT COUNT(*) AS MyCount FROM " + sTableName, out int nBefore);
                if (sRet != "") return sRet;
                // sStm is run as given; the table must then hold exactly the earlier count plus
                // the file's records.
                return ChangeAndConfirm(cn, sStm, "SELECT COUNT(*) AS MyCount FROM " + sTableName, nBefore + nLines);
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        // Loads <sWorkRoot>\<sSubWorkFolder>\<sTextFileName> through sSQL ("INSERT INTO T (..) SELECT ..") and confirms nRsCount records by sConSQL.
        public static string File2TableC(string sPw, SqlConnection cn, string sSchemaIni, string sSQL, string sConSQL, int nRsCount, string sSubWorkFolder, string sWorkRoot, string sTextFileName)
        {
            try
            {
                string sDir = Path.Combine(sWorkRoot, sSubWorkFolder);
                // schema.ini is written into the sub folder, which must already exist.
                if (!string.IsNullOrEmpty(sSchemaIni)) File.WriteAllText(Path.Combine(sDir, AOLConstants.kSchemaIni), sSchemaIni);
                // Splits INSERT INTO T (a, b) SELECT x, y FROM f.txt into target T (a, b) and
                // SELECT x, y; the FROM part is ignored, the file being sTextFileName.
                Match m = Regex.Match(sSQL, @"^\s*INSERT\s+INTO\s+(.+?)\s+(SELECT\s+.+?)(?:\s+FROM\s+.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success) return string.Format(Resources.UnexpectedOperator, sSQL);
                string sRet = InsertFromTextTable(cn, Path.Combine(sDir, sTextFileName), SchemaIniDelimiter(sSchemaIni, AOLConstants.StringSemicolon), m.Groups[1].Value, m.Groups[2].Value, out int n);
                // Confirmation uses the caller's count query and expected number, not the rows
                // just read.
                return sRet != "" ? sRet : ConfirmCount(cn, sConSQL, nRsCount);
            }
            catch (Exception ex)
            {
                return Err(ex);
            }
        }

        // SQL Server (non-XML) bulk-insert format file: all fields character data, the last one ended by the line break.
        static string BulkInsertFormat(string sDelimiter, IList<string> lstField, bool bUnicode)
        {
            // The first two lines are the format-file header and the field count, followed by one
            // line per field.
            StringBuilder sb = new StringBuilder("14.0\r\n" + lstField.Count.ToString() + "\r\n");
            // Columns: field order, host type, prefix length 0, data length 0, terminator, server
            // column order, column name, empty collation. The last field ends at the escape text
            // \r\n, the others at the delimiter: fields TimeStamp and IDX with ; give terminators
            // ";" and "\r\n".
            for (int i = 0; i < lstField.Count; i++)
                sb.AppendFormat("{0}\t{1}\t0\t0\t\"{2}\"\t{0}\t{3}\t\"\"\r\n", i + 1, bUnicode ? "SQLNCHAR" : "SQLCHAR", i == lstField.Count - 1 ? "\\r\\n" : sDelimiter, lstField[i]);
            return sb.ToString();
        }

        public static string GetSQLSchemaForDatasetBulkInsert(string sDelimiter, out string sFormatFileContent)
        {
            // Dataset files carry TimeStamp and IDX as character fields; like the wrappers below,
            // this never fails.
            sFormatFileContent = BulkInsertFormat(sDelimiter, new[] { "TimeStamp", "IDX" }, false);
            return "";
        }

        public static string GetSQLSchemaForTagNameTIDXsBulkInsert(string sDelimiter, out string sFormatFileContent)
        {
            sFormatFileContent = BulkInsertFormat(sDelimiter, new[] { "TagName", "TIDX" }, false);
            return "";
        }

        public static string GetSQLSchemaForNormalizedBulkInsert(string sDelimiter, out string sFormatFileContent)
        {
            sFormatFileContent = BulkInsertFormat(sDelimiter, new[] { "PIDX", "TIDX", "NormalizedValue" }, false);
            return "";
        }

        public static string GetSQLSchemaForDistanceBulkInsert(string sDelimiter, List<string> lstTargetFields, out string sFormatFileContent)
        {
            // The caller's list fixes both the field count and the order of the columns in the
            // file.
            sFormatFileContent = BulkInsertFormat(sDelimiter, lstTargetFields, false);
            return "";
        }

        public static string GetSQLSchemaForConfigTableBulkInsert(string sTableName, string sDelimiter, string[] arrFields, bool bUnicode, out string sFormatFileContent)
        {
            sFormatFileContent = BulkInsertFormat(sDelimiter, arrFields, bUnicode);
            return "";
        }
        #endregion

        #region models
        static string GetModelRow(SqlConnection cn, string sWhere, out DataRow r)
        {
            r = null;
            // sWhere is pasted after WHERE; only the first returned row is used.
            string sRet = GetCliRS(cn, "SELECT * FROM Models WHERE " + sWhere, out DataTable rs);
            if (sRet != "") return sRet;
            // No row gives the model-not-found message whatever sWhere selected on.
            if (rs.Rows.Count == 0) return Resources.ModelNotFoundForGivenModelID;
            r = rs.Rows[0];
            return "";
        }

        static string S(DataRow r, string sCol) { return r.Table.Columns.Contains(sCol) && r[sCol] != DBNull.Value ? r[sCol].ToString() : ""; }
        static short I(DataRow r, string sCol) { return r.Table.Columns.Contains(sCol) && r[sCol] != DBNull.Value ? Convert.ToInt16(r[sCol]) : (short)0; }
        static bool B(DataRow r, string sCol) { return r.Table.Columns.Contains(sCol) && r[sCol] != DBNull.Value && Convert.ToBoolean(r[sCol]); }

        // The model's variable-list database: <OnLinePath>\<var list DB name>.
        static string VarListDBPathName(DataRow r, out string sPathName)
        {
            sPathName = "";
            string sModelName = S(r, "ModelName");
            // The variable-list file name comes from the model type derived from ModelName
            // together with APRunType; on failure sPathName stays empty.
            string sRet = FileFolderUtils.GetVarListDBName(TypeUtils.GetModelType(sModelName), I(r, "APRunType"), sModelName, out string s1, out string sName, out string s2);
            if (sRet == "") sPathName = Path.Combine(S(r, "OnLinePath"), sName);
            return sRet;
        }

        public static string GetModelAttrsByMID(SqlConnection cn, int iMID, out short iAPRunType, out bool bRunModelInRTOMode, out string sModelName,
            out string sOffDir, out string sOnDir, out string sObjectToRun, out string sObjectList)
        {
            string sRet = GetModelRow(cn, "MID = " + iMID.ToString(), out DataRow r);
            // For a missing model every out value gets its empty default while the error text is
            // returned.
            bool b = r != null;
            iAPRunType = b ? I(r, "APRunType") : (short)0;
            bRunModelInRTOMode = b && B(r, "RunModelInRTOMode");
            sModelName = b ? S(r, "ModelName") : "";
            sOffDir = b ? S(r, "ModelPath") : "";
            sOnDir = b ? S(r, "OnLinePath") : "";
            sObjectToRun = b ? S(r, "ObjectToRun") : "";
            sObjectList = b ? S(r, "ObjectList") : "";
            return sRet;
        }

        // sProjDir: the model's variable-list database; sTableName: the work table for its variables.
        public static string GetModelAttrsByMIDEx(SqlConnection cn, int iMID, out short iRunType, out string sVarPairs, out short iModelType, out string sProjDir, out string sVarSpecs, out string sTableName)
        {
            iRunType = 0; iModelType = 0; sVarPairs = ""; sProjDir = ""; sVarSpecs = "";
            // Set before the lookup, so it is filled even when the model is missing: MID 7 gives
            // A7_VarList.
            sTableName = "A" + iMID.ToString() + "_VarList";
            string sRet = GetModelRow(cn, "MID = " + iMID.ToString(), out DataRow r);
            if (sRet != "") return sRet;
            iRunType = I(r, "APRunType");
            iModelType = (short)TypeUtils.GetModelType(S(r, "ModelName"));
            sVarPairs = S(r, "ScrVarList");
            sVarSpecs = S(r, "ObjectList");
            return VarListDBPathName(r, out sProjDir);
        }

        public static string GetModelAttrsByMIDExEx(SqlConnection cn, int iMID, string sFoldersIn, out string sModelDir, out string sModelFile, out string sExeDir,
            out string sOffSizeDir, out short iJobType, out bool bICstitch, out short iStepType, out string sModelVersion, out short iStepIndex, out short iFeedIndex,
            out short iClnType, out string sVersions)
        {
            sModelDir = sModelFile = sExeDir = sOffSizeDir = sModelVersion = sVersions = "";
            iJobType = iStepType = iStepIndex = iFeedIndex = iClnType = 0;
            bICstitch = false;
            string sRet = GetModelRow(cn, "MID = " + iMID.ToString(), out DataRow r);
            if (sRet != "") return sRet;
            // sModelDir receives ModelName, sModelFile ModelPath, sOffSizeDir HistoryRoot, and the
            // three indexes SolMode1 to SolMode3.
            sModelDir = S(r, "ModelName");
            sModelFile = S(r, "ModelPath");
            // A non-empty sFoldersIn replaces the row's OnLinePath.
            sExeDir = string.IsNullOrEmpty(sFoldersIn) ? S(r, "OnLinePath") : sFoldersIn;
            sOffSizeDir = S(r, "HistoryRoot");
            iJobType = I(r, "APRunType");
            bICstitch = B(r, "RunModelInRTOMode");
            iStepType = (short)TypeUtils.GetModelType(sModelDir);
            sModelVersion = S(r, "ModelVersion");
            iStepIndex = I(r, "SolMode1");
            iFeedIndex = I(r, "SolMode2");
            iClnType = I(r, "SolMode3");
            // sVersions receives the model's variable-list database path.
            return VarListDBPathName(r, out sVersions);
        }

        public static string GetWaitAfterModelOpen(SqlConnection cn, int iMID, out int nSecondsToWaitAfterOpen)
        {
            nSecondsToWaitAfterOpen = 0;
            string sRet = GetModelRow(cn, "MID = " + iMID.ToString(), out DataRow r);
            // WaitAfterOpen is read as Int16; NULL or an absent column gives 0 seconds.
            if (sRet == "") nSecondsToWaitAfterOpen = I(r, "WaitAfterOpen");
            return sRet;
        }

        public static string GetModelNameMIDIfOnlyOneModel(SqlConnection cn, out int iMID, out string sModelName)
        {
            iMID = -1;
            sModelName = "";
            string sRet = GetCliRS(cn, "SELECT MID, ModelName FROM Models", out DataTable rs);
            // Only a table with exactly one model fills the outputs; none or several leave -1 and
            // "" with an empty return.
            if (sRet == "" && rs.Rows.Count == 1)
            {
                iMID = Convert.ToInt32(rs.Rows[0]["MID"]);
                sModelName = rs.Rows[0]["ModelName"].ToString();
            }
            return sRet;
        }

        // Re-links the model's variables to its variable-list database: XID, units in model, description.
        public static string UpdateFieldsInVariablesTable(string sProjectName, SqlConnection cn, int iMID, short iModelType, short iRunType, string sVarDBPathName)
        {
            SqlConnection cnVar = null;
            // The variable-list database is registered under a name from the project and file,
            // then opened; the finally block closes it on every return.
            string sRet = ConnectToDBByProjectNameDataFilePathName(sProjectName, sVarDBPathName, out cnVar);
            if (sRet != "") return sRet;
            try
            {
                sRet = GetCliRS(cnVar, "SELECT XID, LongName, Units, UnitsType FROM VarList WHERE LongName IS NOT NULL", out DataTable rsVar);
                if (sRet != "") return sRet;
                Dictionary<string, DataRow> dic = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
                // Names are matched ignoring case, and for duplicate LongName values the last row
                // read wins.
                foreach (DataRow r in rsVar.Rows) dic[r["LongName"].ToString()] = r;
                sRet = GetCliRS(cn, "SELECT VarID, Name FROM Variables WHERE MID = " + iMID.ToString(), out DataTable rs);
                if (sRet != "") return sRet;
                List<string> lstCmd = new List<string>();
                // Only variables of iMID whose Name is found are updated; the rest keep their
                // values.
                foreach (DataRow r in rs.Rows)
                    if (dic.TryGetValue(r["Name"].ToString(), out DataRow v))
                        lstCmd.Add("UPDATE Variables SET XID = " + Convert.ToInt32(v["XID"]).ToString() + ", UnitsInModel = '" + StringUtils.ToDBReadyString(S(v, "Units")) + "', UnitsTypeInModel = '"
                            + StringUtils.ToDBReadyString(S(v, "UnitsType")) + "' WHERE VarID = " + r["VarID"].ToString());
                // One UPDATE per variable; the first failing one stops the rest, while earlier
                // ones stay applied.
                return ExecuteCommands(cn, lstCmd.ToArray());
            }
            finally
            {
                CloseDBConnection(ref cnVar, true);
            }
        }

        public static string UpdateModelsForFieldsMigratedFromSetup(SqlConnection cn, string sRTOModelName, List<Tuple<string, string>> lstFieldNameValueFromSetupToModels)
        {
            if (lstFieldNameValueFromSetupToModels == null || lstFieldNameValueFromSetupToModels.Count == 0) return "";
            // No model name updates every model; a null value is written as NULL, others as quoted
            // text.
            string sWhere = string.IsNullOrEmpty(sRTOModelName) ? "" : " WHERE ModelName = '" + StringUtils.ToDBReadyString(sRTOModelName) + "'";
            return ExecuteCommands(cn, lstFieldNameValueFromSetupToModels.Select(t => "UPDATE Models SET [" + t.Item1 + "] = "
                + (t.Item2 == null ? "NULL" : "'" + StringUtils.ToDBReadyString(t.Item2) + "'") + sWhere).ToArray());
        }

        /// <summary>
        /// Mutable limit read by CheckModelNameLengthPostImport.
        /// </summary>
        public static int m_MaxModelNameLength = 64;

        public static string CheckModelNameLengthPostImport(string sProjectName, SqlConnection cn, out string sMessage)
        {
            sMessage = "";
            string sRet = GetCliRS(cn, "SELECT ModelName FROM Models ORDER BY ModelName", out DataTable rs);
            if (sRet != "") return sRet;
            // Names over the limit, in sorted order, such as a 65-character name with the limit
            // 64; they are reported in sMessage, not as an error.
            List<string> lst = rs.Rows.Cast<DataRow>().Select(r => r["ModelName"].ToString()).Where(s => s.Length > m_MaxModelNameLength).ToList();
            if (lst.Count > 0)
                sMessage = sProjectName + ": model names longer than " + m_MaxModelNameLength.ToString() + " characters:\r\n" + string.Join("\r\n", lst);
            return "";
        }

        public static string SetSaveModelAfterSuccRunFlagAfterProjectImport(SqlConnection cn)
        {
            // Only models whose flag is NULL get 1; set values are kept.
            return ExecuteNonQuery(cn, "UPDATE Models SET SAVEMODELAFTERSUCCRUN = 1 WHERE SAVEMODELAFTERSUCCRUN IS NULL");
        }

        // RTO models imported without a schedule: run order by MID, no consecutive runs counted yet.
        public static string FixScheduleForRTOProjectPostImport(float fVer, int iBuildNumber, SqlConnection cn)
        {
            string sRet = GetCliRS(cn, "SELECT MID FROM Models WHERE RUNMODELINRTOMODE = 1 AND (RUNORDER IS NULL OR RUNORDER = 0) ORDER BY MID", out DataTable rs);
            if (sRet != "") return sRet;
            sRet = CountRs(cn, "SELECT COUNT(*) FROM Models WHERE RUNORDER > 0", out int nOrder);
            if (sRet != "") return sRet;
            // New orders continue after the number of models already ordered: with 3 ordered
            // models, unordered MIDs 5 and 9 get 4 and 5, in MID order.
            List<string> lstCmd = rs.Rows.Cast<DataRow>().Select((r, i) => "UPDATE Models SET RUNORDER = " + (nOrder + i + 1).ToString() + " WHERE MID = " + r["MID"].ToString()).ToList();
            // Fills only NULL counters of RTO models, leaving set ones.
            lstCmd.Add("UPDATE Models SET NUMCONSECUTIVESUCCRUNS = 0 WHERE RUNMODELINRTOMODE = 1 AND NUMCONSECUTIVESUCCRUNS IS NULL");
            return ExecuteCommands(cn, lstCmd.ToArray());
        }

        public static string[] m_CRJXTables = { "CaseScripts", "ReadSupScripts", "Journals", "XFiles" };

        public static string[] m_ReadSupScriptNames = { "Read", "ParamRead", "VCRead" };

        // One record per model in each of CaseScripts, Journals, XFiles; in ReadSupScripts one per model and read script.
        public static string AddCRJXRecordsForAModel(SqlConnection cn, string sModelName)
        {
            // Each insert is guarded by MID NOT IN, so running it twice adds nothing, and an
            // unknown model name inserts nothing; ReadSupScripts gets one record per name in
            // m_ReadSupScriptNames.
            return ExecuteCommands(cn, m_CRJXTables.Where(t => t != "ReadSupScripts").Select(t => "INSERT INTO " + t + " (MID) SELECT MID FROM Models WHERE ModelName = '"
                + StringUtils.ToDBReadyString(sModelName) + "' AND MID NOT IN (SELECT MID FROM " + t + " WHERE MID IS NOT NULL)").Concat(m_ReadSupScriptNames.Select(n => "INSERT INTO ReadSupScripts"
                + " (MID, Name) SELECT MID, '" + n + "' FROM Models WHERE ModelName = '" + StringUtils.ToDBReadyString(sModelName) + "' AND MID NOT IN (SELECT MID FROM ReadSupScripts WHERE Name = '"
                + n + "' AND MID IS NOT NULL)")).ToArray());
        }

        // Dumps older than the per-model CRJX records had one record each without MID (whatever MID the import gave it):
        // it goes to every model; then every model gets its records.
        public static string AddMissingCRJXRecordsPostImport(float fVer, bool bNeedToAddMIDToCRJX, SqlConnection cn)
        {
            string sRet = GetCliRS(cn, "SELECT MID, ModelName FROM Models ORDER BY MID", out DataTable rsModels);
            if (sRet != "") return sRet;
            // Only when bNeedToAddMIDToCRJX: each table's first record is copied once per model
            // with that model's MID, and the table is emptied and refilled, so its other records
            // are dropped.
            foreach (string t in bNeedToAddMIDToCRJX ? m_CRJXTables : new string[0])
            {
                sRet = GetCliRS(cn, "SELECT * FROM " + t, out DataTable rs);
                if (sRet != "") return sRet;
                if (rs.Rows.Count == 0) continue;
                DataTable rsNew = rs.Clone();
                foreach (DataRow m in rsModels.Rows)
                    rsNew.Rows.Add(rs.Rows[0].ItemArray)["MID"] = m["MID"];
                sRet = ExecuteNonQuery(cn, "DELETE FROM " + t);
                if (sRet == "") sRet = InsertRows(cn, t, rsNew);
                if (sRet != "") return sRet;
            }
            // Then each model gets any missing records, which also covers tables that were empty.
            foreach (DataRow m in rsModels.Rows)
            {
                sRet = AddCRJXRecordsForAModel(cn, m["ModelName"].ToString());
                if (sRet != "") return sRet;
            }
            return "";
        }

        // The model's own copy of the signals (SigTIDs) in SigTIDMIDs.
        public static string AddSigTIDMIDsRecordsForAModel(SqlConnection cn, string sModelName)
        {
            // Cross join of all signals with the named model, skipping signals the model already
            // has by name; TID and IsOutput are copied as they stand in SigTIDs.
            return ExecuteNonQuery(cn, "INSERT INTO SigTIDMIDs (SIGNAME, TID, IsOutput, MID) SELECT SigTIDs.SIGNAME, SigTIDs.TID, SigTIDs.IsOutput, Models.MID"
                + " FROM SigTIDs, Models WHERE Models.ModelName = '" + StringUtils.ToDBReadyString(sModelName) + "' AND NOT EXISTS (SELECT 1 FROM SigTIDMIDs WHERE SigTIDMIDs.MID = Models.MID"
                + " AND SigTIDMIDs.SIGNAME = SigTIDs.SIGNAME)");
        }

        public static string AddSigTIDMIDsRecordsPostImport(float fVer, int iBuildNumber, SqlConnection cn)
        {
            // Only models without any SigTIDMIDs record get copies; a model with some signals is
            // left alone.
            string sRet = GetCliRS(cn, "SELECT ModelName FROM Models WHERE MID NOT IN (SELECT DISTINCT MID FROM SigTIDMIDs WHERE MID IS NOT NULL)", out DataTable rs);
            if (sRet != "") return sRet;
            foreach (DataRow r in rs.Rows)
            {
                sRet = AddSigTIDMIDsRecordsForAModel(cn, r["ModelName"].ToString());
                if (sRet != "") return sRet;
            }
            return "";
        }

        public static string PostImportFinalFixes(int iBuildNumber, float fVer, SqlConnection cn)
        {
            // Signal tags and TIDs are repaired before SigTIDMIDs is filled, so the copies get
            // valid TIDs; the first failure stops the chain. CRJX records are added without the
            // MID migration.
            string sRet = SetSaveModelAfterSuccRunFlagAfterProjectImport(cn);
            if (sRet == "") sRet = FixMissingSignalTags(cn);
            if (sRet == "") sRet = AddSigTIDMIDsRecordsPostImport(fVer, iBuildNumber, cn);
            if (sRet == "") sRet = AddMissingCRJXRecordsPostImport(fVer, false, cn);
            if (sRet == "") sRet = FixPlotScale(cn, fVer);
            return sRet;
        }

        // Default journals of a model: journal level 1, journal initialisation and cases named after the model.
        public static string DefaultJournals(SqlConnection cn, string sMID)
        {
            string sRet = GetModelRow(cn, "MID = " + sMID, out DataRow r);
            if (sRet != "") return sRet;
            string sName = StringUtils.ToDBReadyString(S(r, "ModelName"));
            // sMID is pasted into the SQL; the Journals record is created before it is updated, so
            // the third command has a row to change.
            return ExecuteCommands(cn, new[] {
                "UPDATE Models SET JouInit = '" + sName + ".jou', JournalLevel = 1 WHERE MID = " + sMID,
                "INSERT INTO Journals (MID) SELECT " + sMID + " WHERE NOT EXISTS (SELECT 1 FROM Journals WHERE MID = " + sMID + ")",
                "UPDATE Journals SET Case1 = '" + sName + "_Case1', Case2 = '" + sName + "_Case2', FullCase = '" + sName + "_FullCase' WHERE MID = " + sMID });
        }

        public static string ClearConfigTables(SqlConnection cn, string sProjectName)
        {
            // Tables are emptied in m_ConfigTables order, stopping at the first failure; SigTIDs
            // is not in the list.
            return ExecuteCommands(cn, m_ConfigTables.Select(t => "DELETE FROM " + t).ToArray());
        }
        #endregion

        #region tags and units
        // Fields that changed (per the client's time stamps: 0 added, 1 deleted, i+2 field i) are re-read; a current client gets no records.
        static string GetTagFields(SqlConnection cn, bool HasOrder, ref double[] TimeStamp, short iOrder, string[] arrField, out DataTable rsTags)
        {
            rsTags = null;
            if (TimeStamp == null || TimeStamp.Length < arrField.Length + 2) return Resources.TagValueCountDoesNotMatch;
            // Stamps are laid out as Tag_Added, Tag_Deleted, then one per field, which is why
            // TimeStamp needs at least arrField.Length + 2 entries.
            string[] arrTS = new[] { "Tag_Added", "Tag_Deleted" }.Concat(arrField.Select(f => "Tags_" + f)).ToArray();
            bool[] arrGet = new bool[arrTS.Length];
            for (int i = 0; i < arrTS.Length; i++)
                arrGet[i] = TimeStamp[i] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex(arrTS[i]));
            // A current client gets rsTags null and an empty return.
            if (!arrGet.Any(b => b)) return "";
            // Added tags bring every field back; otherwise only stale fields are selected, and if
            // only Tag_Deleted is stale just TID and TagName come back. With the four device,
            // source, unit and format fields and only Tags_CIMIOUnit stale, the query selects TID,
            // TagName, CIMIOUnit. The sort column is the first of the fields, TagName or TID whose
            // order index equals iOrder, else TID.
            string sSQL = "SELECT TID, TagName" + string.Concat(arrField.Where((f, i) => arrGet[0] || arrGet[i + 2]).Select(f => ", " + f)) + " FROM Tags ORDER BY "
                + (HasOrder ? arrField.Concat(new[] { "TagName", "TID" }).FirstOrDefault(f => AOLSystemHelper.GetOrderIndex("Tags", f) == iOrder) ?? "TID" : "TID");
            // Taken before the query and stored only into the stale slots, and only when the query
            // succeeded, so a failed read is tried again on the next call.
            double dNow = DateTime.Now.ToOADate();
            string sRet = GetCliRS(cn, sSQL, out rsTags);
            if (sRet == "")
                for (int i = 0; i < arrTS.Length; i++)
                    if (arrGet[i]) TimeStamp[i] = dNow;
            return sRet;
        }

        public static string GetCimIO(SqlConnection cn, string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
        {
            // Six stamps: added, deleted, then these four fields.
            return GetTagFields(cn, HasOrder, ref TimeStamp, iOrder, new[] { "CIMIODevice", "CIMIOSource", "CIMIOUnit", "CIMIOFormat" }, out rsTags);
        }

        public static string GetFormula(SqlConnection cn, string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
        {
            // Three stamps: added, deleted and Formula.
            return GetTagFields(cn, HasOrder, ref TimeStamp, iOrder, new[] { "Formula" }, out rsTags);
        }

        public static string GetUnitsInfoByName(SqlConnection cn, string sUnitsName, out int lUnitRow, out int lUnitCol, out double Offset)
        {
            lUnitRow = 0; lUnitCol = 0; Offset = 0;
            // The first unit with exactly this name is used; UnitRow and UnitCol are read as Int16
            // and a NULL Offset gives 0.
            string sRet = GetCliRS(cn, "SELECT UnitRow, UnitCol, Offset FROM Units WHERE Name = '" + StringUtils.ToDBReadyString(sUnitsName) + "'", out DataTable rs);
            if (sRet != "") return sRet;
            if (rs.Rows.Count == 0) return string.Format(Resources.NotFound, sUnitsName);
            DataRow r = rs.Rows[0];
            lUnitRow = I(r, "UnitRow");
            lUnitCol = I(r, "UnitCol");
            Offset = r["Offset"] == DBNull.Value ? 0 : Convert.ToDouble(r["Offset"]);
            return "";
        }

        // A signal tag (Tags.TagName = SigTIDs.SIGNAME) for every signal that has none.
        public static string AddSignalTags(SqlConnection cn)
        {
            string sRet = GetCliRS(cn, "SELECT DISTINCT SIGNAME FROM SigTIDs WHERE SIGNAME NOT IN (SELECT TagName FROM Tags WHERE TagName IS NOT NULL)", out DataTable rs);
            // No missing signals means no work and an empty return.
            if (sRet != "" || rs.Rows.Count == 0) return sRet;
            // New TIDs continue from the maximum: with max TID 100, two missing signals get 101
            // and 102, in the order returned.
            int iTID = GetNextID(cn, "Tags", "TID");
            return ExecuteCommands(cn, rs.Rows.Cast<DataRow>().Select((r, i) => "INSERT INTO Tags (TID, TagName, TagType) VALUES (" + (iTID + i).ToString()
                + ", '" + StringUtils.ToDBReadyString(r["SIGNAME"].ToString()) + "', " + ((int)eAOLTagTypes.gcllTAGS_SIGNAL).ToString() + ")").ToArray());
        }

        // Signals whose TID names no tag get their tag (added if missing) by name.
        public static string FixMissingSignalTags(SqlConnection cn)
        {
            // Tags are added first so the joins below find a tag for every signal name.
            string sRet = AddSignalTags(cn);
            if (sRet != "") return sRet;
            // SigTIDs rows with a NULL or unknown TID take the TID of the tag with their name;
            // then SigTIDMIDs rows follow SigTIDs by signal name.
            return ExecuteCommands(cn, new[] {
                "UPDATE SigTIDs SET TID = Tags.TID FROM SigTIDs INNER JOIN Tags ON SigTIDs.SIGNAME = Tags.TagName WHERE SigTIDs.TID NOT IN (SELECT TID FROM Tags) OR SigTIDs.TID IS NULL",
                "UPDATE SigTIDMIDs SET TID = SigTIDs.TID FROM SigTIDMIDs INNER JOIN SigTIDs ON SigTIDMIDs.SIGNAME = SigTIDs.SIGNAME WHERE SigTIDMIDs.TID <> SigTIDs.TID OR SigTIDMIDs.TID IS NULL" });
        }

        // Plot scales missing or empty (lower >= upper) are taken from the tag limits.
        public static string FixPlotScale(SqlConnection cn, float fVersion)
        {
            // Only tags with valid limits change: lower limit 0 and upper limit 100 with plot
            // scale 50 to 50 become 0 to 100.
            return ExecuteNonQuery(cn, "UPDATE Tags SET LowerPlotScale = LowLimit, UpperPlotScale = UpperLimit WHERE (LowerPlotScale IS NULL OR UpperPlotScale IS NULL"
                + " OR LowerPlotScale >= UpperPlotScale) AND LowLimit IS NOT NULL AND UpperLimit IS NOT NULL AND LowLimit < UpperLimit");
        }

        public static string UpdateTIDMIDForCondDisp(SqlConnection cn, string sTableName, bool bForTag)
        {
            // sTableName must have TagName and TID, or ModelName and MID; rows with no matching
            // name keep their value.
            return bForTag
                ? ExecuteNonQuery(cn, "UPDATE " + sTableName + " SET TID = Tags.TID FROM " + sTableName + " INNER JOIN Tags ON " + sTableName + ".TagName = Tags.TagName")
                : ExecuteNonQuery(cn, "UPDATE " + sTableName + " SET MID = Models.MID FROM " + sTableName + " INNER JOIN Models ON " + sTableName + ".ModelName = Models.ModelName");
        }
        #endregion

        #region variables
        static string FixVariableTypeIn(SqlConnection cn, string sTable, int iType, bool bAll)
        {
            // bAll overwrites every row; otherwise only NULL types are set.
            return ExecuteNonQuery(cn, "UPDATE " + sTable + " SET VariableType = " + iType.ToString() + (bAll ? "" : " WHERE VariableType IS NULL"));
        }

        public static string FixVariableType(SqlConnection cn, float fVersion, bool bAll)
        {
            // Variables gets type 0, while textVariables gets UOMPurposeEnum.Unit.
            return FixVariableTypeIn(cn, "Variables", 0, bAll);
        }

        public static string FixVariableTypeInTextTableForUOMPurpose(SqlConnection cn, float fVersion, bool bAll)
        {
            return FixVariableTypeIn(cn, "textVariables", (int)UOMPurposeEnum.Unit, bAll);
        }

        // HYSYS variables without a physical type display name take their units type's name.
        public static string FixPhysicalDisplayNameForHYSYSVariables(SqlConnection cn)
        {
            string sRet = GetCliRS(cn, "SELECT MID, ModelName FROM Models", out DataTable rs);
            if (sRet != "") return sRet;
            ModelTypeEnum[] arrHYSYS = { ModelTypeEnum.Hysys, ModelTypeEnum.HYSYSNormalModel, ModelTypeEnum.HYSYSDynamicModel, ModelTypeEnum.HysysHeatExchanger };
            // The model type is derived from the model name, not read from a column.
            List<string> lstMID = rs.Rows.Cast<DataRow>().Where(r => arrHYSYS.Contains((ModelTypeEnum)TypeUtils.GetModelType(r["ModelName"].ToString()))).Select(r => r["MID"].ToString()).ToList();
            // No model of the listed types means no update, which also keeps the IN list from
            // being empty.
            if (lstMID.Count == 0) return "";
            return ExecuteNonQuery(cn, "UPDATE Variables SET PhysicalTypeDisplayName = UnitsTypes.UnitsType FROM Variables INNER JOIN UnitsTypes ON Variables.VarUnitsType = UnitsTypes.ID"
                + " WHERE Variables.PhysicalTypeDisplayName IS NULL AND Variables.MID IN (" + string.Join(", ", lstMID) + ")");
        }

        // Makes the manipulated/controlled pairs mutual: B = A.ManipulatedPair gets B.ControlledPair = A.
        public static string UpdateVVPair(SqlConnection cn)
        {
            // If A.ManipulatedPair is B, B.ControlledPair is set to A; when several variables name
            // the same B, the last command run wins.
            string sRet = GetCliRS(cn, "SELECT VarID, ManipulatedPair FROM Variables WHERE ManipulatedPair > 0", out DataTable rs);
            if (sRet != "") return sRet;
            return ExecuteCommands(cn, rs.Rows.Cast<DataRow>().Select(r => "UPDATE Variables SET ControlledPair = " + r["VarID"].ToString() + " WHERE VarID = "
                + r["ManipulatedPair"].ToString()).ToArray());
        }

        // Reports pairs that are not mutual or point to no variable.
        public static string VVPairCC(SqlConnection cn, out string sReport)
        {
            sReport = "";
            string sRet = GetCliRS(cn, "SELECT VarID, Name, ManipulatedPair, ControlledPair FROM Variables", out DataTable rs);
            if (sRet != "") return sRet;
            // Keyed by VarID; both pair columns of every variable are checked against the other
            // side.
            Dictionary<int, DataRow> dic = rs.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r["VarID"]));
            List<string> lst = new List<string>();
            foreach (DataRow r in rs.Rows)
                foreach (string[] p in new[] { new[] { "ManipulatedPair", "ControlledPair" }, new[] { "ControlledPair", "ManipulatedPair" } })
                {
                    int iPair = r[p[0]] == DBNull.Value ? 0 : Convert.ToInt32(r[p[0]]);
                    if (iPair <= 0) continue;
                    // A (VarID 1) with ManipulatedPair 2, where variable 2 is B with
                    // ControlledPair NULL, reports A: ManipulatedPair B, B.ControlledPair <> A.
                    if (!dic.TryGetValue(iPair, out DataRow o)) lst.Add(r["Name"] + ": " + string.Format(Resources.DoesNotExist, p[0] + " " + iPair.ToString()));
                    else if (o[p[1]] == DBNull.Value || Convert.ToInt32(o[p[1]]) != Convert.ToInt32(r["VarID"])) lst.Add(r["Name"] + ": " + p[0] + " " + o["Name"] + ", " + o["Name"] + "." + p[1] + " <> " + r["Name"]);
                }
            sReport = string.Join("\r\n", lst);
            // Findings go to sReport; the return stays empty.
            return "";
        }

        // Variables of model iMID whose names are not in its variable list (names compared case-insensitively when bIgnoreCase); bFix re-links the found ones.
        public static string ChkDanglingVarForAModel(string sProjectName, SqlConnection cn, string sPw, string sClientFolderName, bool bFix, int iMID, bool bIgnoreCase, out string sInfo)
        {
            sInfo = "";
            string sRet = GetModelRow(cn, "MID = " + iMID.ToString(), out DataRow m);
            if (sRet != "") return sRet;
            sRet = VarListDBPathName(m, out string sVarDB);
            if (sRet != "") return sRet;
            if (!File.Exists(sVarDB)) return string.Format(Resources.DoesNotExistOnServerMachine, sVarDB);
            SqlConnection cnVar = null;
            sRet = ConnectToDBByProjectNameDataFilePathName(sProjectName, sVarDB, out cnVar);
            if (sRet != "") return sRet;
            DataTable rsVar;
            sRet = GetCliRS(cnVar, "SELECT XID, LongName FROM VarList WHERE LongName IS NOT NULL", out rsVar);
            // The variable-list connection is closed as soon as its rows are read, before the
            // configuration database is queried.
            CloseDBConnection(ref cnVar, true);
            if (sRet != "") return sRet;
            // bIgnoreCase chooses the comparer; duplicate names keep the last XID.
            Dictionary<string, int> dic = new Dictionary<string, int>(bIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (DataRow r in rsVar.Rows) dic[r["LongName"].ToString()] = Convert.ToInt32(r["XID"]);
            sRet = GetCliRS(cn, "SELECT VarID, Name, XID FROM Variables WHERE MID = " + iMID.ToString(), out DataTable rs);
            if (sRet != "") return sRet;
            List<string> lstDangling = new List<string>(), lstCmd = new List<string>();
            foreach (DataRow r in rs.Rows)
            {
                // Dangling variables are only reported; with bFix, found variables whose XID is
                // NULL or different are re-linked.
                if (!dic.TryGetValue(r["Name"].ToString(), out int iXID)) lstDangling.Add(r["Name"].ToString());
                else if (bFix && (r["XID"] == DBNull.Value || Convert.ToInt32(r["XID"]) != iXID)) lstCmd.Add("UPDATE Variables SET XID = " + iXID.ToString() + " WHERE VarID = " + r["VarID"].ToString());
            }
            if (lstDangling.Count > 0)
                sInfo = S(m, "ModelName") + ": " + string.Format(Resources.NotFound, string.Join(", ", lstDangling));
            // With bFix false the command list is empty and nothing is run.
            return ExecuteCommands(cn, lstCmd.ToArray());
        }

        // References to tags and variables that no longer exist (source/target tags, pairs); bFix clears them.
        public static string ChkDanglingVarRef(SqlConnection cn, string sClientFolderName, bool bFix, out string sRpt)
        {
            int nFound;
            // The count of findings is dropped; only the report comes back.
            return ChkDanglingRefs(cn, bFix, out nFound, out sRpt);
        }

        static string ChkDanglingRefs(SqlConnection cn, bool bFix, out int nFound, out string sRpt)
        {
            nFound = 0;
            sRpt = "";
            List<string> lst = new List<string>();
            string[][] arrRef = {
                new[] { "SourceTag", "SELECT TID FROM Tags" }, new[] { "TargetTag", "SELECT TID FROM Tags" },
                new[] { "ManipulatedPair", "SELECT VarID FROM Variables" }, new[] { "ControlledPair", "SELECT VarID FROM Variables" },
                new[] { "ParameterPair", "SELECT VarID FROM Variables" }, new[] { "PairedTo", "SELECT VarID FROM Variables" } };
            foreach (string[] a in arrRef)
            {
                // Zero, negative and NULL references are ignored; a positive value missing from
                // the referenced key set is dangling.
                string sWhere = " WHERE " + a[0] + " > 0 AND " + a[0] + " NOT IN (" + a[1] + ")";
                string sRet = GetCliRS(cn, "SELECT Name, " + a[0] + " FROM Variables" + sWhere, out DataTable rs);
                if (sRet != "") return sRet;
                nFound += rs.Rows.Count;
                lst.AddRange(rs.Rows.Cast<DataRow>().Select(r => r["Name"] + ": " + string.Format(Resources.DoesNotExist, a[0] + " " + r[a[0]])));
                if (bFix && rs.Rows.Count > 0)
                {
                    // A dangling reference is reset to 0 under the same condition used to find it.
                    sRet = ExecuteNonQuery(cn, "UPDATE Variables SET " + a[0] + " = 0" + sWhere);
                    if (sRet != "") return sRet;
                }
            }
            sRpt = string.Join("\r\n", lst);
            return "";
        }

        // Consistency check CID: 1 dangling references, 2 variable pairs, 3 signal tags; 0 all of them.
        public static string CC(string sProjectName, SqlConnection cn, string sPw, string ClientFolderName, short CID, bool bDoFix, out int nFound, out string sRpt)
        {
            nFound = 0;
            sRpt = "";
            List<string> lstRpt = new List<string>();
            string sRet = "";
            // CID 0 runs all three checks; each later check runs only if no earlier one returned
            // an error.
            if (CID == 0 || CID == 1)
            {
                sRet = ChkDanglingRefs(cn, bDoFix, out int n, out string s);
                nFound += n;
                if (s != "") lstRpt.Add(s);
            }
            if (sRet == "" && (CID == 0 || CID == 2))
            {
                sRet = VVPairCC(cn, out string s);
                if (s != "")
                {
                    // Counted as report lines: two lines joined by CR LF count 2.
                    nFound += s.Split('\n').Length;
                    lstRpt.Add(s);
                    // The fix is UpdateVVPair, which sets ControlledPair from each positive
                    // ManipulatedPair.
                    if (bDoFix && sRet == "") sRet = UpdateVVPair(cn);
                }
            }
            if (sRet == "" && (CID == 0 || CID == 3))
            {
                sRet = GetCliRS(cn, "SELECT SIGNAME FROM SigTIDs WHERE TID IS NULL OR TID NOT IN (SELECT TID FROM Tags)", out DataTable rs);
                if (sRet == "" && rs.Rows.Count > 0)
                {
                    nFound += rs.Rows.Count;
                    lstRpt.Add(string.Join("\r\n", rs.Rows.Cast<DataRow>().Select(r => string.Format(Resources.TagDoesNotExistingInTagsTableInConfigMdb, r["SIGNAME"]))));
                    // The repair adds missing signal tags and relinks TIDs through
                    // FixMissingSignalTags.
                    if (bDoFix) sRet = FixMissingSignalTags(cn);
                }
            }
            // Any CID outside 0 to 3 runs no check and returns an error message.
            if (CID < 0 || CID > 3) sRet = string.Format(Resources.UnexpectedOperator, CID.ToString());
            sRpt = string.Join("\r\n", lstRpt);
            return sRet;
        }
        #endregion
    }
}

// Stands in for SQL Server's System.Data.SqlClient: runs T-SQL on the SQLite file of its SqlConnection, translated
// by TSqlTranslator; BULK INSERT reads the data file itself. SQLite errors come back as SqlException.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlCommand : DbCommand
    {
        SqlConnection m_Connection;
        SqlParameterCollection m_Parameters = new SqlParameterCollection();
        SqlTransaction m_Transaction;

        public SqlCommand(string sCmdText, SqlConnection cn) { CommandText = sCmdText; m_Connection = cn; }
        public SqlCommand(string sCmdText, SqlConnection cn, SqlTransaction tx) : this(sCmdText, cn) { m_Transaction = tx; }

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlConnection Connection { get { return m_Connection; } set { m_Connection = value; } }
        protected override DbConnection DbConnection { get { return m_Connection; } set { m_Connection = (SqlConnection)value; } }
        public new SqlParameterCollection Parameters => m_Parameters;
        protected override DbParameterCollection DbParameterCollection => m_Parameters;
        public new SqlTransaction Transaction { get { return m_Transaction ?? m_Connection?.m_Transaction; } set { m_Transaction = value; } }
        protected override DbTransaction DbTransaction { get { return Transaction; } set { m_Transaction = (SqlTransaction)value; } }
        public override void Cancel() { if (m_Connection?.m_Inner != null) SQLitePCL.raw.sqlite3_interrupt(m_Connection.m_Inner.Handle); }
        public override void Prepare() => Run(c => { c.Prepare(); return 0; });
        protected override DbParameter CreateDbParameter() => new SqlParameter();

        // The SQLite command for the translated text, with the parameters bound.
        SqliteCommand Inner(string sSql)
        {
            if (m_Connection == null || m_Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            // Any CommandType other than Text throws here, whereas the real SqlCommand runs stored
            // procedures when CommandType is StoredProcedure.
            if (CommandType != CommandType.Text)
                throw new SqlException("Stored procedures are not supported: " + CommandText, null);
            var cmd = m_Connection.m_Inner.CreateCommand();
            cmd.CommandText = sSql;
            cmd.CommandTimeout = CommandTimeout;
            cmd.Transaction = Transaction?.m_Inner;
            foreach (SqlParameter p in m_Parameters)
                cmd.Parameters.AddWithValue(p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName, p.Value ?? DBNull.Value);
            return cmd;
        }

        T Run<T>(Func<SqliteCommand, T> f)
        {
            try
            {
                using (var cmd = Inner(TSqlTranslator.Translate(CommandText, m_Connection))) return f(cmd);
            }
            catch (SqliteException ex) { throw new SqlException(ex.Message + "\r\nStatement: " + CommandText, ex); }
        }

        public override int ExecuteNonQuery()
        {
            // BULK INSERT is recognised here and carried out by this process reading the data file
            // itself, rather than being sent to SQL Server, which opens the file on the server
            // side.
            Match m = Regex.Match(CommandText, @"^\s*BULK\s+INSERT\s+(\S+)\s+FROM\s+'((?:[^']|'')*)'\s*(?:WITH\s*\((.*)\))?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? BulkInsert(m.Groups[1].Value, m.Groups[2].Value.Replace("''", "'"), m.Groups[3].Value) : Run(c => c.ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            using (var rd = ExecuteReader()) return rd.Read() ? rd.GetValue(0) : null;
        }

        public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
        /// <summary>
        /// The CommandBehavior argument is ignored, and the whole result is read into the
        /// SqlDataReader before it is returned, unlike the real SqlCommand, which streams rows and
        /// honours flags such as CloseConnection.
        /// </summary>
        public new SqlDataReader ExecuteReader(CommandBehavior behavior) => Run(c => { using (var rd = c.ExecuteReader()) return new SqlDataReader(rd); });
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

        // BULK INSERT table FROM 'file' WITH (FIELDTERMINATOR, ROWTERMINATOR, FIRSTROW, FORMATFILE): the file's fields go to
        // the columns the (non-XML) format file names, or else to the table's columns in order; empty fields become NULL.
        int BulkInsert(string sTable, string sFile, string sWith)
        {
            var dicOpt = Regex.Matches(sWith, @"(\w+)\s*=\s*('(?:[^']|'')*'|\w+)").Cast<Match>()
                .ToDictionary(x => x.Groups[1].Value.ToUpperInvariant(), x => Regex.Unescape(x.Groups[2].Value.Trim('\'').Replace("''", "'")));
            string sFieldTerm = dicOpt.TryGetValue("FIELDTERMINATOR", out string s) ? s : "\t";
            string sRowTerm = dicOpt.TryGetValue("ROWTERMINATOR", out s) ? s : "\r\n";
            int iFirstRow = dicOpt.TryGetValue("FIRSTROW", out s) ? int.Parse(s) : 1;
            string sTableT = TSqlTranslator.Translate("SELECT * FROM " + sTable, m_Connection).Substring(14);
            List<string> lstCol = new List<string>(), lstTableCol = new List<string>();
            using (var cmd = Inner("SELECT * FROM " + sTableT + " LIMIT 0"))
            using (var rd = cmd.ExecuteReader())
                for (int i = 0; i < rd.FieldCount; i++) lstTableCol.Add(rd.GetName(i));
            // Only the non-XML format-file layout is parsed: the lines after the first two, with
            // the server column order in the sixth token and the column name in the seventh. SQL
            // Server also accepts XML format files.
            if (dicOpt.TryGetValue("FORMATFILE", out string sFmt))
            {
                if (!File.Exists(sFmt)) throw new SqlException("Cannot bulk load because the file \"" + sFmt + "\" could not be opened.", null);
                foreach (string sLine in File.ReadAllLines(sFmt).Skip(2))
                {
                    string[] saTok = sLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (saTok.Length >= 7) lstCol.Add(saTok[5] == "0" ? null : saTok[6].Trim('"', '[', ']'));
                }
            }
            else lstCol = lstTableCol;
            if (!File.Exists(sFile)) throw new SqlException("Cannot bulk load because the file \"" + sFile + "\" could not be opened.", null);
            string sText = File.ReadAllText(sFile);
            if (sRowTerm == "\r\n" || sRowTerm == "\n") { sText = sText.Replace("\r\n", "\n"); sRowTerm = "\n"; }
            var lstRow = sText.Split(sRowTerm).Skip(iFirstRow - 1).Where(x => x != "").ToList();
            var lstUsed = Enumerable.Range(0, lstCol.Count).Where(i => lstCol[i] != null).ToList();
            int n = 0;
            using (var tx = Transaction == null ? m_Connection.m_Inner.BeginTransaction() : null)
            using (var cmd = Inner("INSERT INTO " + sTableT + " (" + string.Join(", ", lstUsed.Select(i => "[" + lstCol[i] + "]")) + ") VALUES (" + string.Join(", ", lstUsed.Select(i => "$p" + i)) + ")"))
            {
                cmd.Transaction = tx ?? cmd.Transaction;
                foreach (string sRow in lstRow)
                {
                    string[] saField = sRow.Split(sFieldTerm);
                    if (saField.Length < lstUsed.Count) throw new SqlException("Bulk load data conversion error: row " + (n + iFirstRow) + " of \"" + sFile + "\" has " + saField.Length + " fields, " + lstCol.Count + " expected.", null);
                    cmd.Parameters.Clear();
                    foreach (int i in lstUsed) cmd.Parameters.AddWithValue("$p" + i, saField[i] == "" ? DBNull.Value : saField[i]);
                    try { n += cmd.ExecuteNonQuery(); }
                    catch (SqliteException ex) { throw new SqlException(ex.Message + "\r\nBULK INSERT " + sTable + " row " + (n + iFirstRow), ex); }
                }
                tx?.Commit();
            }
            return n;
        }
    }
}

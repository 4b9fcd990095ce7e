// Stands in for SQL Server's System.Data.SqlClient: SqlConnection opens a SQLite database FILE through Microsoft.Data.Sqlite.
// Accepted connection strings:
//   "Data Source=(LocalDB)\MSSQLLocalDB;AttachDbFilename=<database file>;Initial Catalog=<db name>;Integrated Security=True"
//      -> opens <database file>; Database = <db name>; three-part names [<db name>].[dbo].[T] refer to it.
//   "Data Source=<database file>" -> opens that file; Database = the file name without extension.
// Each connection registers its catalog name -> file (m_dicCatalogFile); SQL naming another registered catalog
// ([OtherDb].[dbo].[T]) ATTACHes that file under that name. The file is created when it does not exist.
// T-SQL forms turned into SQLite's: see TSqlTranslator; BULK INSERT reads the file itself (FIELDTERMINATOR, ROWTERMINATOR,
// FIRSTROW, and a non-XML FORMATFILE naming the target column of each field). SqlDataAdapter.Update needs a SqlCommandBuilder.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : DbConnection
    {
        public static Dictionary<string, string> m_dicCatalogFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public SqliteConnection m_Inner;
        public SqlTransaction m_Transaction;
        HashSet<string> m_hsAttached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string m_ConnectionString = "", m_FilePathName = "", m_Catalog = "";

        public SqlConnection(string sConnectionString) { ConnectionString = sConnectionString; }

        public override string ConnectionString
        {
            get { return m_ConnectionString; }
            set
            {
                var b = new DbConnectionStringBuilder { ConnectionString = value ?? "" };
                string Get(string k) => b.TryGetValue(k, out object o) ? Convert.ToString(o) : "";
                m_FilePathName = Get("AttachDbFilename");
                if (m_FilePathName == "") m_FilePathName = Get("Data Source");
                m_Catalog = Get("Initial Catalog");
                if (m_Catalog == "") m_Catalog = Get("Database");
                if (m_Catalog == "") m_Catalog = Path.GetFileNameWithoutExtension(m_FilePathName);
                if (m_FilePathName != "")
                    lock (m_dicCatalogFile) m_dicCatalogFile[m_Catalog] = Path.GetFullPath(m_FilePathName);
                m_ConnectionString = value;
            }
        }
        public override string Database => m_Catalog;
        public override string DataSource => m_FilePathName;
        public override string ServerVersion => m_Inner?.ServerVersion ?? "";
        public override ConnectionState State => m_Inner?.State ?? ConnectionState.Closed;

        public override void Open()
        {
            if (m_FilePathName == "") throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            try
            {
                m_Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = m_FilePathName, Pooling = false, DefaultTimeout = 60 }.ToString());
                m_Inner.Open();
            }
            catch (SqliteException ex) { throw new SqlException("Cannot open database \"" + m_Catalog + "\" (" + m_FilePathName + "): " + ex.Message, ex); }
        }

        public override void Close()
        {
            m_Transaction = null;
            m_hsAttached.Clear();
            m_Inner?.Close();
            m_Inner = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string sDatabaseName)
        {
            string sFile;
            lock (m_dicCatalogFile)
                if (!m_dicCatalogFile.TryGetValue(sDatabaseName, out sFile)) throw new SqlException("Database '" + sDatabaseName + "' does not exist.", null);
            bool bOpen = State == ConnectionState.Open;
            Close();
            m_FilePathName = sFile;
            m_Catalog = sDatabaseName;
            if (bOpen) Open();
        }

        // ATTACHes the file registered under catalog sName (once per connection) so that [sName].[T] reaches it.
        public void AttachCatalog(string sName)
        {
            if (m_hsAttached.Contains(sName)) return;
            string sFile;
            lock (m_dicCatalogFile)
                if (!m_dicCatalogFile.TryGetValue(sName, out sFile)) throw new SqlException("Database '" + sName + "' does not exist. Make sure that the name is entered correctly.", null);
            using (var cmd = m_Inner.CreateCommand())
            {
                cmd.CommandText = "ATTACH DATABASE $f AS [" + sName.Replace("]", "]]") + "]";
                cmd.Parameters.AddWithValue("$f", sFile);
                cmd.ExecuteNonQuery();
            }
            m_hsAttached.Add(sName);
        }

        public static void ClearAllPools() => SqliteConnection.ClearAllPools();
        public new SqlCommand CreateCommand() => new SqlCommand("", this);
        protected override DbCommand CreateDbCommand() => CreateCommand();
        public new SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);
        public new SqlTransaction BeginTransaction(IsolationLevel il) => (SqlTransaction)BeginDbTransaction(il);
        protected override DbTransaction BeginDbTransaction(IsolationLevel il) => m_Transaction = new SqlTransaction(this, m_Inner.BeginTransaction());
    }
}

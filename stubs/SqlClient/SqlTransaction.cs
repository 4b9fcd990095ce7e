// Stands in for SQL Server's System.Data.SqlClient: SqlTransaction over a Microsoft.Data.Sqlite transaction.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlTransaction : DbTransaction
    {
        public SqliteTransaction m_Inner;
        SqlConnection m_Connection;
        public SqlTransaction(SqlConnection cn, SqliteTransaction tx) { m_Connection = cn; m_Inner = tx; }
        /// <summary>
        /// Still returns the connection after Commit or Rollback in this stub, unlike SqlClient,
        /// which gives null once the transaction is complete.
        /// </summary>
        protected override DbConnection DbConnection => m_Connection;
        public override IsolationLevel IsolationLevel => m_Inner.IsolationLevel;
        public override void Commit() { m_Inner.Commit(); m_Connection.m_Transaction = null; }
        public override void Rollback() { m_Inner.Rollback(); m_Connection.m_Transaction = null; }
    }
}

// Stands in for SQL Server's System.Data.SqlClient: the error a statement raises (SQLite errors are handed on in it).
using System.Data.Common;

namespace System.Data.SqlClient
{
    public class SqlException : DbException
    {
        public SqlException(string sMessage, Exception inner) : base(sMessage, inner) { }
    }
}

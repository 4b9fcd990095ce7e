// Stands in for SQL Server's System.Data.SqlClient: attached to a SqlDataAdapter, lets its Update generate the
// INSERT/UPDATE/DELETE statements for the selected table.
namespace System.Data.SqlClient
{
    public class SqlCommandBuilder : System.ComponentModel.Component
    {
        public SqlDataAdapter DataAdapter;
        public SqlCommandBuilder(SqlDataAdapter da) { DataAdapter = da; da.m_CommandBuilder = this; }
    }
}

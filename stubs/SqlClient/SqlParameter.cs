// Stands in for SQL Server's System.Data.SqlClient: a command parameter (@name), bound to the SQLite statement.
using System.Data;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public class SqlParameter : DbParameter
    {
        public SqlParameter() { }
        public SqlParameter(string sName, object oValue) { ParameterName = sName; Value = oValue; }
        /// <summary>
        /// DbType stays String whatever Value holds. The real SqlParameter infers DbType from
        /// Value.
        /// </summary>
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.String; }
    }
}

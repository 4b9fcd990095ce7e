// Stands in for SQL Server's System.Data.SqlClient: fills a DataTable from its SelectCommand; Update writes the
// added/changed/deleted rows back to the selected table when a SqlCommandBuilder is attached (keyed on the table's primary key).
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    public class SqlDataAdapter : System.ComponentModel.Component
    {
        public SqlCommand SelectCommand;
        public SqlCommandBuilder m_CommandBuilder;

        public SqlDataAdapter(string sSelect, SqlConnection cn) { SelectCommand = new SqlCommand(sSelect, cn); }

        public int Fill(DataTable dt) => Opened(() => FillOpen(dt));

        // As ADO.NET: a closed connection is opened for the call and closed again after it.
        int Opened(Func<int> f)
        {
            SqlConnection cn = SelectCommand.Connection;
            bool bOpened = cn != null && cn.State == ConnectionState.Closed;
            if (bOpened) cn.Open();
            try { return f(); }
            finally { if (bOpened) cn.Close(); }
        }

        int FillOpen(DataTable dt)
        {
            using (SqlDataReader rd = SelectCommand.ExecuteReader())
            {
                var lstCol = new List<DataColumn>();
                var hsName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    string sName = rd.GetName(i);
                    for (int k = 1; !hsName.Add(sName); k++) sName = rd.GetName(i) + k;
                    lstCol.Add(dt.Columns.Contains(sName) ? dt.Columns[sName] : dt.Columns.Add(sName, rd.GetFieldType(i)));
                }
                int n = 0;
                dt.BeginLoadData();
                for (; rd.Read(); n++)
                {
                    var a = new object[dt.Columns.Count];
                    for (int i = 0; i < a.Length; i++) a[i] = dt.Columns[i].DefaultValue;
                    for (int i = 0; i < lstCol.Count; i++) a[lstCol[i].Ordinal] = rd.GetValue(i);
                    dt.LoadDataRow(a, true);
                }
                dt.EndLoadData();
                return n;
            }
        }

        public int Update(DataTable dt) => Opened(() => UpdateOpen(dt));

        int UpdateOpen(DataTable dt)
        {
            // This throws whenever no SqlCommandBuilder is attached, even if dt has no changed
            // rows, and there are no InsertCommand, UpdateCommand or DeleteCommand properties to
            // set by hand. The real adapter throws only when a changed row needs a command it
            // lacks.
            if (m_CommandBuilder == null)
                throw new InvalidOperationException("Update requires a valid InsertCommand, UpdateCommand and DeleteCommand when passed DataRow collection with new, modified or deleted rows.");
            SqlConnection cn = SelectCommand.Connection;
            Match m = Regex.Match(SelectCommand.CommandText, @"\bFROM\s+((?:\[[^\]]+\]|[\w#]+)(?:\s*\.\s*(?:\[[^\]]*\]|\w*))*)", RegexOptions.IgnoreCase);
            if (!m.Success) throw new InvalidOperationException("Dynamic SQL generation is not supported against a SelectCommand that does not return any base table information.");
            string sTable = m.Groups[1].Value;
            var lstKey = new List<string>();
            var dtInfo = new DataTable();
            Match mT = Regex.Match(TSqlTranslator.Translate("SELECT * FROM " + sTable, cn).Substring(14), @"^(?:\[?([^\].]+)\]?\.)?\[?([^\]]+)\]?$");
            new SqlDataAdapter("SELECT name, pk FROM pragma_table_info('" + mT.Groups[2].Value.Replace("'", "''") + "', '" + (mT.Groups[1].Success ? mT.Groups[1].Value : "main") + "')", cn).Fill(dtInfo);
            foreach (DataRow r in dtInfo.Rows)
                if (Convert.ToInt32(r["pk"]) > 0 && dt.Columns.Contains((string)r["name"])) lstKey.Add((string)r["name"]);
            int n = 0;
            foreach (DataRow row in dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Unchanged).ToList())
            {
                var cmd = new SqlCommand("", cn);
                var lstCol = dt.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement && !c.ReadOnly).ToList();
                string Par(object v) { string s = "@p" + cmd.Parameters.Count; cmd.Parameters.AddWithValue(s, v); return s; }
                if (row.RowState != DataRowState.Added && lstKey.Count == 0)
                    throw new InvalidOperationException("Dynamic SQL generation for the UpdateCommand/DeleteCommand is not supported against a SelectCommand that does not return any key column information.");
                // The WHERE clause compares only the primary-key columns' original values. The
                // real SqlCommandBuilder by default compares the original value of every
                // searchable column, so a concurrent change to a non-key column is not detected
                // here.
                string Where() => " WHERE " + string.Join(" AND ", lstKey.Select(k => "[" + k + "] = " + Par(row[k, DataRowVersion.Original])));
                if (row.RowState == DataRowState.Added)
                    cmd.CommandText = "INSERT INTO " + sTable + " (" + string.Join(", ", lstCol.Select(c => "[" + c.ColumnName + "]")) + ") VALUES (" + string.Join(", ", lstCol.Select(c => Par(row[c]))) + ")";
                else if (row.RowState == DataRowState.Modified)
                    cmd.CommandText = "UPDATE " + sTable + " SET " + string.Join(", ", lstCol.Select(c => "[" + c.ColumnName + "] = " + Par(row[c]))) + Where();
                else
                    cmd.CommandText = "DELETE FROM " + sTable + Where();
                if (cmd.ExecuteNonQuery() != 1)
                    throw new DBConcurrencyException("Concurrency violation: the " + row.RowState + " command affected 0 of the expected 1 records.");
                n++;
            }
            dt.AcceptChanges();
            return n;
        }
    }
}

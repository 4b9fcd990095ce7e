// Stands in for SQL Server's System.Data.SqlClient: the rows of a query, read whole from the SQLite reader, each
// column typed as SQL Server would give it (declared INT -> Int32, SMALLINT -> Int16, BIT -> Boolean, DATETIME -> DateTime,
// REAL -> Single, FLOAT -> Double, IMAGE/VARBINARY -> byte[] ...).
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlDataReader : DbDataReader
    {
        string[] m_saName;
        Type[] m_aType;
        List<object[]> m_lstRow = new List<object[]>();
        int m_iPos = -1, m_nAffected;
        bool m_bClosed;

        public SqlDataReader(SqliteDataReader rd)
        {
            int n = rd.FieldCount;
            m_saName = Enumerable.Range(0, n).Select(rd.GetName).ToArray();
            string[] saDecl = Enumerable.Range(0, n).Select(rd.GetDataTypeName).ToArray();
            // "REAL" is both SQL Server's real (Single) as declared and SQLite's name for an expression's double
            if (saDecl.Contains("REAL"))
            {
                DataTable dtSchema = rd.GetSchemaTable();
                for (int i = 0; i < n; i++)
                    if (saDecl[i] == "REAL" && true.Equals(dtSchema.Rows[i]["IsExpression"])) saDecl[i] = "FLOAT";
            }
            // All rows are read and converted up front, and the SQLite reader is closed
            // afterwards. The real SqlDataReader streams rows from the server as Read is called.
            while (rd.Read())
            {
                var a = new object[n];
                rd.GetValues(a);
                m_lstRow.Add(a);
            }
            // a column without a declared type (an expression) is named by its first value's storage class; NULL ("BLOB"): by its values
            m_aType = Enumerable.Range(0, n).Select(i => saDecl[i] != "BLOB" ? ToType(saDecl[i]) : TypeOfValues(m_lstRow.Select(r => r[i]))).ToArray();
            foreach (var a in m_lstRow)
                for (int i = 0; i < n; i++) a[i] = ToValue(a[i], m_aType[i], m_saName[i]);
            m_nAffected = rd.RecordsAffected;
        }

        public static Type ToType(string sDecl)
        {
            string s = (sDecl ?? "").ToUpperInvariant();
            if (s == "REAL") return typeof(float);
            if (s.StartsWith("BIGINT")) return typeof(long);
            if (s.StartsWith("SMALLINT")) return typeof(short);
            if (s.StartsWith("TINYINT")) return typeof(byte);
            if (s.StartsWith("BIT") || s.StartsWith("BOOL")) return typeof(bool);
            if (s.Contains("INT")) return typeof(int);
            if (s.StartsWith("FLOAT") || s.StartsWith("DOUBLE")) return typeof(double);
            if (s.StartsWith("DECIMAL") || s.StartsWith("NUMERIC") || s.Contains("MONEY")) return typeof(decimal);
            if (s.StartsWith("DATE") || s.StartsWith("SMALLDATETIME")) return typeof(DateTime);
            if (s.Contains("BINARY") || s == "IMAGE") return typeof(byte[]);
            return typeof(string);
        }

        static Type TypeOfValues(IEnumerable<object> values)
        {
            var lst = values.Where(v => !(v is DBNull)).ToList();
            return lst.Count == 0 ? typeof(string) : lst.Any(v => v is double) ? typeof(double)
                : lst.All(v => v is long) ? (lst.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? typeof(int) : typeof(long)) : lst[0].GetType();
        }

        public static object ToValue(object v, Type t, string sColumn)
        {
            if (v is DBNull || v.GetType() == t) return v;
            try
            {
                if (t == typeof(string)) return Convert.ToString(v, CultureInfo.InvariantCulture);
                if (v is string s)
                {
                    if (t == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture);
                    if (t == typeof(bool) && bool.TryParse(s, out bool b)) return b;
                    if (s.Trim() == "") v = 0;
                    else if (t != typeof(decimal)) v = double.Parse(s, CultureInfo.InvariantCulture);
                }
                if (t == typeof(bool)) return Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
                return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new SqlException("Conversion failed when converting the value '" + v + "' of column '" + sColumn + "' to data type " + t.Name + ".", ex);
            }
        }

        object[] Cur => m_iPos >= 0 && m_iPos < m_lstRow.Count ? m_lstRow[m_iPos] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");
        public override int FieldCount => m_saName.Length;
        public override bool HasRows => m_lstRow.Count > 0;
        public override bool IsClosed => m_bClosed;
        public override int RecordsAffected => m_nAffected;
        public override int Depth => 0;
        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool Read() => ++m_iPos < m_lstRow.Count;
        /// <summary>
        /// Only the first result set is kept, so a batch's later SELECTs are lost, whereas the real
        /// reader moves to the next result set.
        /// </summary>
        public override bool NextResult() => false;
        public override void Close() => m_bClosed = true;
        public override string GetName(int i) => m_saName[i];
        public override int GetOrdinal(string name)
        {
            int i = Array.FindIndex(m_saName, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : throw new IndexOutOfRangeException(name);
        }
        public override Type GetFieldType(int i) => m_aType[i];
        /// <summary>
        /// This returns the .NET type name (for example Int32), whereas the real SqlDataReader
        /// returns the SQL Server type name (for example int).
        /// </summary>
        public override string GetDataTypeName(int i) => m_aType[i].Name;
        public override object GetValue(int i) => Cur[i];
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Cur, values, n);
            return n;
        }
        public override bool IsDBNull(int i) => Cur[i] is DBNull;
        /// <summary>
        /// These typed getters convert through Convert, so GetInt32 on a long value succeeds. The
        /// real SqlDataReader throws InvalidCastException unless the column already holds that
        /// exact type.
        /// </summary>
        public override bool GetBoolean(int i) => Convert.ToBoolean(Cur[i]);
        public override byte GetByte(int i) => Convert.ToByte(Cur[i]);
        public override char GetChar(int i) => Convert.ToChar(Cur[i]);
        public override DateTime GetDateTime(int i) => Convert.ToDateTime(Cur[i], CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int i) => Convert.ToDecimal(Cur[i], CultureInfo.InvariantCulture);
        public override double GetDouble(int i) => Convert.ToDouble(Cur[i], CultureInfo.InvariantCulture);
        public override float GetFloat(int i) => Convert.ToSingle(Cur[i], CultureInfo.InvariantCulture);
        public override Guid GetGuid(int i) => Guid.Parse(GetString(i));
        public override short GetInt16(int i) => Convert.ToInt16(Cur[i], CultureInfo.InvariantCulture);
        public override int GetInt32(int i) => Convert.ToInt32(Cur[i], CultureInfo.InvariantCulture);
        public override long GetInt64(int i) => Convert.ToInt64(Cur[i], CultureInfo.InvariantCulture);
        public override string GetString(int i) => (string)Cur[i];
        public override long GetBytes(int i, long dataOffset, byte[] buffer, int bufferOffset, int length) => Copy((byte[])Cur[i], dataOffset, buffer, bufferOffset, length);
        public override long GetChars(int i, long dataOffset, char[] buffer, int bufferOffset, int length) => Copy(GetString(i).ToCharArray(), dataOffset, buffer, bufferOffset, length);
        static long Copy<T>(T[] src, long lOffset, T[] buffer, int iBufferOffset, int n)
        {
            if (buffer == null) return src.Length;
            n = (int)Math.Max(0, Math.Min(n, src.Length - lOffset));
            Array.Copy(src, lOffset, buffer, iBufferOffset, n);
            return n;
        }
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}

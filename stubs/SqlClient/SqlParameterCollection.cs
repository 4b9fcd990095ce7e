// Stands in for SQL Server's System.Data.SqlClient: the parameters of a SqlCommand.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public class SqlParameterCollection : DbParameterCollection
    {
        List<SqlParameter> m_lst = new List<SqlParameter>();
        public SqlParameter AddWithValue(string sName, object oValue) { var p = new SqlParameter(sName, oValue); m_lst.Add(p); return p; }
        public override int Add(object value) { m_lst.Add((SqlParameter)value); return m_lst.Count - 1; }
        public override void AddRange(Array values) { foreach (object o in values) Add(o); }
        public override void Clear() => m_lst.Clear();
        public override bool Contains(object value) => m_lst.Contains((SqlParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)m_lst).CopyTo(array, index);
        public override int Count => m_lst.Count;
        public override object SyncRoot => m_lst;
        public override IEnumerator GetEnumerator() => m_lst.GetEnumerator();
        protected override DbParameter GetParameter(int index) => m_lst[index];
        /// <summary>
        /// A name that is not present gives IndexOf -1, so the List indexer throws
        /// ArgumentOutOfRangeException. The real SqlParameterCollection throws
        /// IndexOutOfRangeException for an unknown parameter name.
        /// </summary>
        protected override DbParameter GetParameter(string name) => m_lst[IndexOf(name)];
        public override int IndexOf(object value) => m_lst.IndexOf((SqlParameter)value);
        public override int IndexOf(string name) => m_lst.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => m_lst.Insert(index, (SqlParameter)value);
        public override void Remove(object value) => m_lst.Remove((SqlParameter)value);
        public override void RemoveAt(int index) => m_lst.RemoveAt(index);
        public override void RemoveAt(string name) => m_lst.RemoveAt(IndexOf(name));
        protected override void SetParameter(int index, DbParameter value) => m_lst[index] = (SqlParameter)value;
        protected override void SetParameter(string name, DbParameter value) => m_lst[IndexOf(name)] = (SqlParameter)value;
    }
}

/*
 * Holds one configuration table's rows as typed records. Load fetches every row of m_TableName
 * through an IAOLConfig and passes the DataTable to SetRecords, and the generic subclass turns
 * each row into a T keyed by the key column. Errors come back as text, with "" meaning success,
 * and carry a Routine line that names the concrete group.
 */
using System;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace AOLUtils
{
    // The cached rows of one configuration table (m_TableName), keyed by the key column.
    public abstract class AOLRecordGroup
    {
        public string m_TableName, m_KeyFld;
        protected AOLRecordGroup(string sTableName, string sKeyFld) { m_TableName = sTableName; m_KeyFld = sKeyFld; }

        public abstract void ClearCache();
        public abstract string SetRecords(DataTable rs);

        // reload the table through the configuration service
        public string Load(IAOLConfig xConfigObj, string sPw)
        {
            string sRet;
            try
            {
                // Only an empty return lets the rows be applied; any other text is kept as the
                // error, and the cached rows stay as they were.
                sRet = xConfigObj.GetCliRS(sPw, "SELECT * FROM " + m_TableName, out DataTable rs);
                if (sRet == "") sRet = SetRecords(rs);
            }
            catch (Exception ex) { sRet = ex.Message + "\r\n" + ex.StackTrace; }
            // The Routine line is added only to errors, so success stays the empty string that
            // callers test for.
            if (sRet != "") sRet += "\r\nRoutine=" + GetType().Name + "." + MethodBase.GetCurrentMethod();
            return sRet;
        }
    }

    public class AOLRecordGroup<T> : AOLRecordGroup where T : AOLRecord, new()
    {
        public System.Collections.Generic.Dictionary<string, T> m_dic = new System.Collections.Generic.Dictionary<string, T>();
        public AOLRecordGroup(string sTableName, string sKeyFld) : base(sTableName, sKeyFld) { }

        public override void ClearCache() { m_dic.Clear(); }

        public override string SetRecords(DataTable rs)
        {
            // The cache is rebuilt from scratch, so rows no longer in the table disappear from it.
            m_dic.Clear();
            int i = 0;
            foreach (DataRow dr in rs.Rows)
            {
                T x = new T();
                x.SetFields(dr);
                // With no key column (Setup passes "") or a table lacking it, rows are keyed by
                // position: "0", "1", and so on. A repeated key value overwrites the earlier row,
                // so the last one wins.
                string sKey = m_KeyFld == "" || !rs.Columns.Contains(m_KeyFld) ? (i++).ToString() : Convert.ToString(dr[m_KeyFld], CultureInfo.InvariantCulture);
                m_dic[sKey] = x;
                OnAdd(sKey, x);
            }
            return "";
        }
        protected virtual void OnAdd(string sKey, T x) { }
    }
}

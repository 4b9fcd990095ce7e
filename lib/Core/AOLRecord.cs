using System;
using System.Data;
using System.Reflection;

namespace AOLUtils
{
    // A row of a configuration table: each public AOLField / int field takes the column of the same name
    // (a "_Renamed" suffix dropped).
    public class AOLRecord
    {
        public void SetFields(DataRow dr)
        {
            foreach (FieldInfo fi in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string sCol = fi.Name.Replace("_Renamed", "");
                object o = dr.Table.Columns.Contains(sCol) ? dr[sCol] : DBNull.Value;
                if (fi.FieldType == typeof(AOLField)) fi.SetValue(this, new AOLField(o));
                else if (fi.FieldType == typeof(int)) fi.SetValue(this, new AOLField(o).GetIntValue());
            }
        }
    }
}

/*
 * Describes one table: its field names in order, and per-field details looked up by name, ignoring
 * case. GetFieldName reads the ordered list.
 */
using System;
using System.Collections.Generic;

namespace AOLUtils
{
    public class AOLTableInfo
    {
        public string Name = "";
        public short TableID = -1;
        public string KeyField = "";
        public List<string> lstColumnName = new List<string>();
        public List<string> lstFieldName = new List<string>();
        public Dictionary<string, AOLFieldInfo> dicAOLFieldInfo = new Dictionary<string, AOLFieldInfo>(StringComparer.OrdinalIgnoreCase);

        public string GetFieldName(int iIndex, out string sFieldName)
        {
            sFieldName = "";
            // An out-of-range index leaves sFieldName empty and returns a NotFound message. For
            // table Tags and index 5, the message names "Tags field #5".
            if (iIndex < 0 || iIndex >= lstFieldName.Count)
                return String.Format(AOLLocalization.Properties.Resources.NotFound, Name + " field #" + iIndex.ToString());
            sFieldName = lstFieldName[iIndex];
            return "";
        }
    }
}

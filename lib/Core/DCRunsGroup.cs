/*
 * Caches table DCRuns twice: m_dic by DCRunID through the base, and dicDCRunByName, which OnAdd
 * fills as each row is added, so name lookups ignore case.
 */
using System.Collections.Generic;

namespace AOLUtils
{
    // The data-conditioning runs, keyed by DCRunID and by upper-case name
    public class DCRunsGroup : AOLRecordGroup<DCRun>
    {
        public Dictionary<string, DCRun> dicDCRunByName = new Dictionary<string, DCRun>();
        public DCRunsGroup() : base("DCRuns", "DCRunID") { }
        public Dictionary<string, DCRun> dicDCRun => m_dic;

        public override void ClearCache() { base.ClearCache(); dicDCRunByName.Clear(); }
        protected override void OnAdd(string sKey, DCRun x) { dicDCRunByName[x.Name.GetStringValue().ToUpper()] = x; }
        /// <summary>
        /// The name index is emptied before the base refills m_dic, so both describe the same rows.
        /// Two runs whose names differ only in case leave the later one.
        /// </summary>
        public override string SetRecords(System.Data.DataTable rs) { dicDCRunByName.Clear(); return base.SetRecords(rs); }

        public string GetIDByName(string sName, out int iID)
        {
            iID = 0;
            if (!dicDCRunByName.TryGetValue((sName ?? "").ToUpper(), out DCRun x))
                return string.Format(AOLLocalization.Properties.Resources.NotFound, sName) + "\r\nRoutine=DCRunsGroup.GetIDByName";
            iID = x.DCRunID;
            return "";
        }
    }
}

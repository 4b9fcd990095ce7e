/*
 * Groups the cached BadDataSliceTags rows by tag for a data-conditioning run; each call builds a
 * new TID map, listing slice IDs in row order.
 */
using System.Collections.Generic;

namespace AOLUtils
{
    public class BadDataSliceTagsGroup : AOLRecordGroup<BadDataSliceTag>
    {
        public BadDataSliceTagsGroup() : base("BadDataSliceTags", "AutoID") { }

        // TID -> the IDs of the bad data slices that apply to it
        public string CollectInfoForDCRun(out Dictionary<int, List<int>> dicTIDOverrideTags)
        {
            dicTIDOverrideTags = new Dictionary<int, List<int>>();
            foreach (BadDataSliceTag x in m_dic.Values)
            {
                if (!dicTIDOverrideTags.TryGetValue(x.TID, out List<int> lst)) dicTIDOverrideTags.Add(x.TID, lst = new List<int>());
                // A row repeated for the same tag and slice adds nothing.
                if (!lst.Contains(x.SliceID)) lst.Add(x.SliceID);
            }
            return "";
        }
    }
}

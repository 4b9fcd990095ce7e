using System.Collections.Generic;

namespace AOLUtils
{
    // The bad data slices, keyed by AutoID
    public class BadDataSlicesGroup : AOLRecordGroup<BadDataSlice>
    {
        public BadDataSlicesGroup() : base("BadDataSlices", "AutoID") { }
        public Dictionary<string, BadDataSlice> dicBadDataSlice => m_dic;
    }
}

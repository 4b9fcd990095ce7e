using System.Collections.Generic;

namespace AOLUtils
{
    public static class VarTableView
    {
        // Fields of the Variables table that hold a tag (TID): their view changes when tags change.
        public static readonly HashSet<string> m_hsTagFieldName = new HashSet<string>
        {
            "SourceTag", "AltSourceTag", "TargetTag", "FullCaseOutTag", "WeightTag",
            "BoundsUpper1Tag", "BoundsUpper2Tag", "BoundsLower1Tag", "BoundsLower2Tag"
        };
    }
}

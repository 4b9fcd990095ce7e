using System.Collections.Generic;

namespace AOLUtils
{
    // The tags of the project, keyed by TID
    public class TagGroup : AOLRecordGroup<Tag>
    {
        public TagGroup() : base("Tags", "TID") { }
        public Dictionary<string, Tag> dicTag => m_dic;
    }
}

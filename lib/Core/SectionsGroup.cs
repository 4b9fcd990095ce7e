using System.Collections.Generic;

namespace AOLUtils
{
    // The sections of the project, keyed by ID
    public class SectionsGroup : AOLRecordGroup<Sections>
    {
        public SectionsGroup() : base("Sections", "ID") { }
        public Dictionary<string, Sections> dicSections => m_dic;
    }
}

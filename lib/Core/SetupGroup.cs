/*
 * Keyed by position, since there is no key column; theSetup is the first row, or null when there
 * are none.
 */
using System.Linq;

namespace AOLUtils
{
    // Table Setup (one row)
    public class SetupGroup : AOLRecordGroup<Setup>
    {
        public SetupGroup() : base("Setup", "") { }
        public Setup theSetup => m_dic.Values.FirstOrDefault();
    }
}

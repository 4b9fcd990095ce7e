using System.Collections.Generic;

namespace AOLUtils
{
    // The top EO subflowsheets of the HYSYS case under off-to-on, with their variable-name prefixes and
    // the last XID given in each (X files are numbered per subflowsheet).
    public static class AOLCxsNode
    {
        public static int NumberOfTopHEOSubflowsheets;
        public static List<string> m_lstTopHEOSubflowsheet = new List<string>();
        public static List<string> m_lstHEOVarPrefix = new List<string>();
        public static List<int> m_lstPreviousXID = new List<int>();
    }
}

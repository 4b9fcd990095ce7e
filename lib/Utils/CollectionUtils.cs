/*
 * Null-tolerant wrappers for a Visual Basic Collection: a null collection is not cleared and holds
 * no key.
 */
using Microsoft.VisualBasic;

namespace AOLUtils
{
    public static class CollectionUtils
    {
        public static void ClearMyCol(Collection col)
        {
            col?.Clear();
        }

        public static bool IsInCol(Collection col, string sKey)
        {
            return col != null && col.Contains(sKey);
        }
    }
}

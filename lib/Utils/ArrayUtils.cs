/*
 * Small array and list helpers that accept null input.
 */
using System;
using System.Collections.Generic;

namespace AOLUtils
{
    public static class ArrayUtils
    {
        public static void InitLongArray(long[] arr, long lValue)
        {
            if (arr != null)
                Array.Fill(arr, lValue);
        }

        public static void NullAStringList(ref List<string> lst)
        {
            // Clearing empties the list for anything else that holds it too; the ref parameter
            // then sets the caller's variable to null.
            lst?.Clear();
            lst = null;
        }

        // Each element keyed by itself (case-insensitive), duplicates once.
        public static string Array2Dictionary(string[] arr, out Dictionary<string, string> dic)
        {
            dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (arr == null)
                return "";
            // TryAdd keeps the first spelling of names that differ only in case; null elements are
            // skipped.
            foreach (string s in arr)
                if (s != null)
                    dic.TryAdd(s, s);
            return "";
        }
    }
}

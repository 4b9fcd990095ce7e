/*
 * Binary searches over TagRawDataPoint lists sorted ascending by TimeStamp, an in-place Shell sort
 * that moves an index array along with the values, and a length-ordered copy of a string list;
 * each returns an error string that is empty on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AOLUtils
{
    public static class AOLSort
    {
        // First point at or after dt (Count when none).
        public static string BSearchForMatchOrNext(DateTime dt, List<TagRawDataPoint> lst, out int iIndex)
        {
            // Lower bound. With timestamps 10, 20, 20, 30 and dt 20 the result is 1; with dt 25 it
            // is 3. An empty list gives 0.
            int lo = 0, hi = lst.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (lst[mid].TimeStamp < dt) lo = mid + 1; else hi = mid;
            }
            iIndex = lo;
            return "";
        }

        // Last point at or before dt (-1 when none).
        public static string BSearchForMatchOrPrevious(DateTime dt, List<TagRawDataPoint> lst, out int iIndex)
        {
            // Upper bound minus one, so equal timestamps resolve to the last of them. On the list
            // 10, 20, 20, 30, dt 20 gives 2 and dt 5 gives -1.
            int lo = 0, hi = lst.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (lst[mid].TimeStamp <= dt) lo = mid + 1; else hi = mid;
            }
            iIndex = lo - 1;
            return "";
        }

        // Shell sort of arr in ascending order, carrying the companion index array along.
        public static string ShellSortDoubles(ref double[] arr, ref int[] arrIndex)
        {
            if (arrIndex == null || arrIndex.Length != arr.Length)
                return "ShellSortDoubles: the index array must have as many elements as the value array.";
            for (int gap = arr.Length / 2; gap > 0; gap /= 2)
                for (int i = gap; i < arr.Length; i++)
                {
                    double d = arr[i];
                    // d and k are held while larger values shift right by gap, then land together,
                    // so arr[j] and arrIndex[j] stay paired. With arr 3, 1, 2 and index 0, 1, 2
                    // the result is 1, 2, 3 and 1, 2, 0. Equal values may change order.
                    int k = arrIndex[i], j = i;
                    for (; j >= gap && arr[j - gap] > d; j -= gap)
                    {
                        arr[j] = arr[j - gap];
                        arrIndex[j] = arrIndex[j - gap];
                    }
                    arr[j] = d;
                    arrIndex[j] = k;
                }
            return "";
        }

        public static string SortStringListByLengthInDescOrder(List<string> lst, out List<string> lstSorted)
        {
            // OrderByDescending is stable, so strings of equal length keep their input order; the
            // input list is left as it is.
            lstSorted = lst.OrderByDescending(s => s.Length).ToList();
            return "";
        }
    }
}

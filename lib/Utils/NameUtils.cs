/*
 * Builds free default names by numbering a template, and rewrites a text file by swapping variable
 * names through a lookup table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AOLUtils
{
    public static class NameUtils
    {
        // First name sTemplate_1, sTemplate_2, ... not in lstExisting (or sTemplate itself when bTemplateItselfFirst and free).
        public static string GetDefaultName(List<string> lstExisting, string sTemplate, bool bTemplateItselfFirst, out string sDefaultName)
        {
            // Matching ignores case, and a null list counts as empty, so an existing "snapshot_1"
            // blocks "Snapshot_1".
            HashSet<string> hs = new HashSet<string>(lstExisting ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            sDefaultName = sTemplate;
            if (bTemplateItselfFirst && !hs.Contains(sTemplate))
                return "";
            int i = 1;
            // Numbering starts at 1 and takes the first gap: with Snapshot_1 and Snapshot_3 taken,
            // the result is Snapshot_2.
            while (hs.Contains(sTemplate + "_" + i))
                i++;
            sDefaultName = sTemplate + "_" + i;
            return "";
        }

        public static string GetDefaultSnapshotName(List<string> lstExisting, out string sDefaultName)
        {
            return GetDefaultName(lstExisting, "Snapshot", false, out sDefaultName);
        }

        // Rewrites a file, replacing every APEO variable full name by its Cxs full name (longer names first).
        public static string APEOVarFullNameToCxsVarFullNameForAFile(Dictionary<string, string> dicAPEOVarNamePathCxsNamePath, string sFilePathName)
        {
            if (!FileFolderUtils.GetFileContent(sFilePathName, out string sContent))
                return string.Format(AOLLocalization.Properties.Resources.FailedToGetContentFromFile, sFilePathName);
            // Longest keys go first, so a name such as A.B can't replace part of a longer name
            // like A.B.C before the longer one is matched.
            foreach (KeyValuePair<string, string> kv in dicAPEOVarNamePathCxsNamePath.OrderByDescending(k => k.Key.Length))
                sContent = sContent.Replace(kv.Key, kv.Value);
            return FileFolderUtils.PutFileContent(sFilePathName, sContent);
        }
    }
}

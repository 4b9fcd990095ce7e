/*
 * Manages the per-tag raw-data text files under ProjectTopDir/RawData/TagValues, and a summary
 * file, RawData/FirstLastTimeStamps.txt, that holds the earliest and latest timestamp across those
 * files. UpdateFileFirstLastTimeStamps scans the tag files to write the summary, and
 * GetFirstLastTimeStamps reads its two lines back. Most lookups first pass tag names through
 * FileNames.HandleSpecialChaInFileName to form the file name; DeleteFileInTagValues does not. The
 * file also provides minute-rounding helpers, an hour-bucketed cache of positions per tag held in
 * RawDataPositionCache and shared by SavePositionCache and GetPositionCache, and a merge of
 * several tags' values by timestamp. Most methods report failure by returning non-empty error text
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AOLUtils;
using System.Reflection;
using System.IO;
using AOLLocalization;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        #region RawDataTag文件更新
        /// <summary>
        /// 删除RawData文件夹里面的txt文件
        /// </summary>
        /// 
        public static string DeleteTagRawDataTXT(params string[] sName)
        {
            // sRet is the error text, and empty means success. Each step's result is tested, so
            // the first failure ends the loop.
            string sRet = "";
            try
            { 
                string sPath = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues");
                for (int i = 0; i < sName.Length; i++) 
                {
                    // The sanitized copy is used only to build the file path. The unchanged name
                    // is kept for GetTagTimestampList.
                    string initTagName = sName[i];
                    string sTag1 = initTagName;
                    sRet = FileNames.HandleSpecialChaInFileName(ref sTag1);
                    if (sRet.Length > 0)
                    {
                        // Breaking here leaves the remaining names unprocessed. Files deleted in
                        // earlier iterations stay deleted, and Save/Synch below are skipped
                        // because sRet is non-empty.
                        break;
                    }

                    string sFile = Path.Combine(sPath, sTag1 + ".txt");
                    // A tag with no file is skipped silently and does not count as an error.
                    if (File.Exists(sFile))
                    {
                        List<DateTime> timelist;
                        // The tag's timestamps are collected and passed to MinusTimeStamp before
                        // its file is deleted.
                        sRet = GetTagTimestampList(initTagName, out timelist);
                        if (sRet.Length > 0)
                        {
                            break;
                        }

                        sRet = TimestampOnplotClass.MinusTimeStamp(timelist.ToArray());
                        if (sRet.Length > 0)
                        {
                            break;
                        }
                        sRet = FileFolderUtils.DeleteAFile(sFile);
                        if (sRet.Length > 0)
                        {
                            break;
                        }
                    }
                }
                // Save and SynchWithTimeStampsOnplot run once after all names, and only if every
                // step succeeded.
                if (sRet.Length == 0)
                    sRet = TimestampOnplotClass.Save(); 
                if (sRet.Length == 0)
                    sRet = FileFolderUtils.SynchWithTimeStampsOnplot();
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            // Any error gets the class name and method signature appended once, so the caller can
            // see which routine failed.
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        public static string UpdateFileFirstLastTimeStamps()
        {
            string sRet = "";
            try
            {
                // Calls are serialized on _objLocked. The early returns inside the block still
                // release the lock.
                lock (_objLocked)
                {
                    string sPath = Path.Combine(AppContentBase.ProjectTopDir, "RawData");
                    sPath = Path.Combine(sPath, "TagValues");
                    // A missing folder returns success without touching the summary file. An empty
                    // folder, handled next, deletes it instead.
                    if (!Directory.Exists(sPath))
                        return sRet;

                    string[] arrFiles = Directory.GetFiles(sPath);
                    if (arrFiles.Length == 0)
                    {
                        return sRet = DeleteFileFirstLastTimeStamps();
                    }

                    string sFirstTimeStamp = "", sLastTimeStamp = "";
                    List<DateTime> lstFirstTimeStamp = new List<DateTime>();
                    List<DateTime> lstLastTimeStamp = new List<DateTime>();

                    foreach (string file in arrFiles)
                    {
                        string[] arrLines = File.ReadAllLines(file);
                        // Files with fewer than six lines are skipped entirely. The sixth line
                        // (index 5) is taken as the first data row, and its first tab-separated
                        // field is the first timestamp.
                        if (arrLines.Length < 6)
                            continue;
                        // The text is parsed with AOLTime.RawdataDTFormat as the format provider.
                        // Unparsable text throws, the catch below abandons the whole update, and
                        // the summary file is left as it was.
                        DateTime tme = Convert.ToDateTime(arrLines[5].Split(new char[] { '\t' })[0], AOLTime.RawdataDTFormat);
                        lstFirstTimeStamp.Add(tme);

                        string[] arrSplit = null;
                        // Scans backwards from the last line (index Length-1) down to index 1,
                        // stopping at the first line with exactly four tab fields. For example,
                        // with 10 lines and a blank last line, i=1 tests index 9 (one field) and
                        // i=2 uses index 8. If no line qualifies, the fields of index 1 are used.
                        for (int i = 1; i < arrLines.Length; i++)
                        {
                            int nCount = arrLines.Length - i;
                            arrSplit = arrLines[nCount].Split(new char[] { '\t' });
                            if (arrSplit.Length == 4)
                            {
                                break;
                            }
                        }

                        DateTime tmE = Convert.ToDateTime(arrSplit[0], AOLTime.RawdataDTFormat);
                        lstLastTimeStamp.Add(tmE);
                    }

                    if (lstFirstTimeStamp.Count != 0)
                    {
                        // Takes the earliest first-timestamp over all files. For example, files
                        // starting at 01/02 and 01/01 give 01/01.
                        DateTime time = lstFirstTimeStamp[0];
                        for (int i = 1; i < lstFirstTimeStamp.Count; i++)
                        {
                            if (lstFirstTimeStamp[i].CompareTo(time) < 0)
                                time = lstFirstTimeStamp[i];
                        }
                        // The slashes in this custom format are replaced by the current culture's
                        // date separator.
                        sFirstTimeStamp = time.ToString("MM/dd/yyyy HH:mm:ss");
                    }

                    if (lstLastTimeStamp.Count != 0)
                    {
                        // Takes the latest last-timestamp over all files. For example, files
                        // ending at 01/05 and 01/09 give 01/09.
                        DateTime time = lstLastTimeStamp[0];
                        for (int i = 1; i < lstLastTimeStamp.Count; i++)
                        {
                            if (time.CompareTo(lstLastTimeStamp[i]) < 0)
                                time = lstLastTimeStamp[i];
                        }
                        sLastTimeStamp = time.ToString("MM/dd/yyyy HH:mm:ss");
                    }

                    string filePath = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "FirstLastTimeStamps.txt");

                    // Both strings are empty only when every file was skipped for having fewer
                    // than six lines. In that case the stale summary is removed.
                    if (string.IsNullOrEmpty(sFirstTimeStamp) || string.IsNullOrEmpty(sLastTimeStamp))
                    {
                        return sRet = DeleteFileFirstLastTimeStamps();
                    }

                    // Two lines, first timestamp then last. GetFirstLastTimeStamps splits on
                    // newlines and requires at least two lines.
                    string content = sFirstTimeStamp + "\r\n" + sLastTimeStamp;
                    AppUtils.SaveAppSettings(filePath, content);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        public static string DeleteFileFirstLastTimeStamps()
        {
            string sRet = "";
            try
            {
                string sPathFile = Path.Combine(Path.Combine(AppContentBase.ProjectTopDir, "RawData"), "FirstLastTimeStamps.txt");
                // A missing summary file is not treated as an error.
                if (File.Exists(sPathFile))
                {
                    File.Delete(sPathFile);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        public static string TagRawDataFileExist(string sFileName, out bool bHaveFile)
        {
            // Set before the try, so the flag stays false on any failure.
            bHaveFile = false;
            string sRet = "";
            try
            {
                // The name is a by-value parameter, so the ref rewrite changes only the local copy
                // used for the path.
                sRet = FileNames.HandleSpecialChaInFileName(ref sFileName);
                if (sRet.Length > 0)
                    return sRet;
                sFileName += ".txt";
                if (File.Exists(Path.Combine(Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues"), sFileName)))
                    bHaveFile = true;
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        public static string DeleteFileInTagValues(string filename)
        {
            // The name is used as given, without HandleSpecialChaInFileName. The caller must pass
            // the already file-safe form.
            filename += ".txt";
            string sRet = "";
            try
            {
                string sPathFile = Path.Combine(Path.Combine(Path.Combine(AppContentBase.ProjectTopDir, "RawData"), "TagValues"), filename);
                if (File.Exists(sPathFile))
                {
                    File.Delete(sPathFile);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        /// <summary>
        /// Reads the summary from a caller-supplied folder rather than from ProjectTopDir.
        /// </summary>
        public static string GetFirstLastTimeStamps(string sFolderPathName, out string sFirstTimeStamp, out string sLastTimeStamp)
        {
            string sRet = "";
            sFirstTimeStamp = "";
            sLastTimeStamp = "";
            try
            {
                // A missing folder or file returns success with both outputs empty, so callers
                // must check for empty strings.
                if (!Directory.Exists(sFolderPathName))
                    return sRet;
                string sPathFile = Path.Combine(sFolderPathName, "FirstLastTimeStamps.txt");
                if (!File.Exists(sPathFile))
                    return sRet;
                string sContent;
                if (!FileFolderUtils.GetFileContent(sPathFile, out sContent))
                {
                    sRet = string.Format(AOLLocalization.Properties.Resources.FailedToRetrieveContentFromFile, sPathFile);
                    // These branches append the routine suffix themselves and return directly, so
                    // the common suffix below is not added twice.
                    return sRet + Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
                }
                sContent = sContent.Trim();
                if (sContent == "")
                {
                    sRet = string.Format(AOLLocalization.Properties.Resources.FileIsEmpty, sPathFile);
                    return sRet + Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
                }
                // Lines beyond the second are ignored. Both values are returned as trimmed text
                // and are not parsed as dates.
                string[] arrContent = sContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                if (arrContent.Length < 2)
                {
                    sRet = string.Format(AOLLocalization.Properties.Resources.FileMustContainAtLeast2Lines, sPathFile);
                    return sRet + Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
                }
                sFirstTimeStamp = arrContent[0].Trim();
                sLastTimeStamp = arrContent[1].Trim();
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        #endregion
        /// <summary>
        /// Opens the tag's raw-data file with FileMode.Open, which by default gives read/write
        /// access and shares reading only. The caller owns the returned stream and must dispose it.
        /// </summary>
        public static FileStream OpenRawDataFile(string tagName)
        {
            string sRet = "";
            try
            {
                string tagnamemin = tagName;
                sRet = FileNames.HandleSpecialChaInFileName(ref tagnamemin);
                // Null is returned when sanitizing fails, the file is missing, or an exception
                // occurs. The caller cannot tell these cases apart.
                if (sRet.Length > 0)
                    return null;
                string newfilePath = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues", tagnamemin + ".txt");
                if (File.Exists(newfilePath))
                {
                    return new FileStream(newfilePath, FileMode.Open);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return null;
        }
        public static DateTime RegularTimestamp(DateTime timestamp)
        {
            string sRet = string.Empty;
            try
            {
                // Rounds up to the next whole minute, leaving an exact minute unchanged. For
                // example, 9:38:19.995 plus 1 minute is 9:39:19.995, minus 1 ms is 9:39:19.994,
                // and truncating gives 9:39:00. Input 9:38:00.000 becomes 9:38:59.999, which
                // truncates back to 9:38:00.
                if (timestamp!=DateTime.MinValue)
                {
                    DateTime temptimestamp = timestamp.AddMinutes(1);
                    DateTime resulttimestamp = temptimestamp.AddMilliseconds(-1);
                    // Rebuilding from components drops seconds and milliseconds, and the result
                    // has DateTimeKind.Unspecified.
                    return new DateTime(resulttimestamp.Year, resulttimestamp.Month, resulttimestamp.Day, resulttimestamp.Hour, resulttimestamp.Minute, 0);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            // DateTime.MinValue input, and an AddMinutes overflow near DateTime.MaxValue (caught
            // above), both return default(DateTime).
            return new DateTime();
        }
        /// <summary>
        /// 计算暂时需要：获取时间下限 
        /// 9:38:19.995-》9:38:00.001
        /// </summary>
        /// <returns></returns>
        public static DateTime RegularedTimestampLowerLimit(DateTime timestamp)
        {
            string sRet = string.Empty;
            try
            {
                if (timestamp != DateTime.MinValue)
                {
                    // Applies the same round-up, then steps back one minute and forward 1 ms. For
                    // an exact minute such as 9:38:00.000, the round-up stays at 9:38:00, so the
                    // result is 9:37:00.001.
                    DateTime temptimestamp = timestamp.AddMinutes(1);
                    DateTime resulttimestamp = temptimestamp.AddMilliseconds(-1);
                    resulttimestamp = new DateTime(resulttimestamp.Year, resulttimestamp.Month, resulttimestamp.Day, resulttimestamp.Hour, resulttimestamp.Minute, 0);
                    resulttimestamp=resulttimestamp.AddMinutes(-1);
                    resulttimestamp = resulttimestamp.AddMilliseconds(1);
                    return resulttimestamp;
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return new DateTime();
        }

        /// <summary>
        ///  计算暂时需要：时间上限
        /// 9:38:19.995-》9:38:00.001
        /// </summary>
        /// <returns></returns>
        public static DateTime RegularedTimestampUpperLimit(DateTime timestamp)
        {
            string sRet = string.Empty;
            try
            {
                if (timestamp != DateTime.MinValue)
                {
                    // Truncates to the minute and sets 1 ms. Input 9:38:00.000 gives 9:38:00.001.
                    // For any input not exactly on a minute, the result equals
                    // RegularedTimestampLowerLimit's result.
                    return new DateTime(timestamp.Year, timestamp.Month, timestamp.Day, timestamp.Hour, timestamp.Minute, 0, 1);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return new DateTime();
        }
        private static string SavePositionCache(string tagName, DateTime dt, long position)
        {
            string sRet = "";
            try
            {
                // Nothing is recorded unless the cache exists and already holds a non-null entry
                // for the tag. This method never creates tag entries.
                if (RawDataPositionCache == null)
                    return sRet;
                // Keys are upper-cased so lookups here and in GetPositionCache match regardless of
                // the tag name's case.
                tagName = tagName.ToUpper();
                if (!RawDataPositionCache.ContainsKey(tagName))
                    return sRet;
                if (RawDataPositionCache[tagName].Value == null)
                    return sRet;
                // Buckets by hour. For example, 09:38:19.995 is stored under 09:00:00 and keyed
                // inside that bucket by its full value.
                DateTime idtime = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
                if (!RawDataPositionCache[tagName].Value.ContainsKey(idtime))
                {
                    RawDataPositionCache[tagName].Value.Add(idtime, new Dictionary<DateTime, long>());
                }
                // A position already stored for the exact timestamp is kept. Later saves for the
                // same time are ignored.
                if (!RawDataPositionCache[tagName].Value[idtime].ContainsKey(dt))
                {
                    RawDataPositionCache[tagName].Value[idtime].Add(dt, position);
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        private static string GetPositionCache(string tagName, DateTime dt, out long leftposition, out long rightposition)
        {
            string sRet = "";
            // -1 means no bound was found. Both outputs can stay -1 with an empty return.
            leftposition = -1;
            rightposition = -1;
            try
            {
                if (RawDataPositionCache == null)
                    return sRet;
                tagName = tagName.ToUpper();
                if (!RawDataPositionCache.ContainsKey(tagName))
                    return sRet;
                if (RawDataPositionCache[tagName].Value == null || RawDataPositionCache[tagName].Value.Count == 0)
                    return sRet;

                DateTime dtIgnorems = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);

                // An exact timestamp match returns the same position as both bounds.
                if (RawDataPositionCache[tagName].Value.ContainsKey(dtIgnorems))
                {
                    if (RawDataPositionCache[tagName].Value[dtIgnorems].ContainsKey(dt))
                    {
                        leftposition = RawDataPositionCache[tagName].Value[dtIgnorems][dt];
                        rightposition = RawDataPositionCache[tagName].Value[dtIgnorems][dt];
                        return sRet;
                    }
                    // Within the same hour, left is the largest stored position among earlier keys
                    // and right is the smallest among later keys. For example, a bucket
                    // {09:10→100, 09:50→500} with dt 09:30 gives left 100 and right 500.
                    foreach (var item in RawDataPositionCache[tagName].Value[dtIgnorems])
                    {
                        if (item.Key < dt)
                        {
                            if (item.Value > leftposition || leftposition == -1)
                            {
                                leftposition = item.Value;
                            }
                        }
                        if (item.Key > dt)
                        {
                            if (item.Value < rightposition || rightposition == -1)
                            {
                                rightposition = item.Value;
                            }
                        }
                    }
                }

                // Stops for DateTime.MinValue, because AddHours(-1) below would throw for it.
                if (dtIgnorems == DateTime.MinValue)
                    return sRet;
                if (leftposition == -1)
                {
                    // Checks up to nine earlier hour buckets, nearest first, and takes the
                    // position of the latest key in the first bucket found. An empty bucket makes
                    // Max throw, which is caught as an error.
                    for (int i = -1; i > -10; i--)
                    {
                        if (RawDataPositionCache[tagName].Value.ContainsKey(dtIgnorems.AddHours(i)))
                        {
                            var idata = RawDataPositionCache[tagName].Value[dtIgnorems.AddHours(i)];
                            leftposition = idata[idata.Max(x => x.Key)];

                            break;
                        }
                    }
                }
                if (leftposition == -1)
                {
                    // Falls back to the latest bucket of any earlier hour, then to its latest key.
                    var iTemp = RawDataPositionCache[tagName].Value.Where(x => x.Key < dtIgnorems);
                    if (iTemp != null && iTemp.Count() > 0)
                    {
                        var iMax = RawDataPositionCache[tagName].Value[iTemp.Max(x => x.Key)];
                        leftposition = iMax[iMax.Max(x => x.Key)];
                    }
                }
                if (rightposition == -1)
                {
                    // Checks up to nine later hour buckets, nearest first, and takes the position
                    // of the earliest key. For example, dt 09:55 with a bucket {11:05→900} gives
                    // right 900.
                    for (int i = 1; i < 10; i++)
                    {
                        if (RawDataPositionCache[tagName].Value.ContainsKey(dtIgnorems.AddHours(i)))
                        {
                            var idata = RawDataPositionCache[tagName].Value[dtIgnorems.AddHours(i)];
                            rightposition = idata[idata.Min(x => x.Key)];

                            break;
                        }
                    }
                }
                if (rightposition == -1)
                {
                    // Falls back to the earliest bucket of any later hour, then to its earliest
                    // key.
                    var iTemp = RawDataPositionCache[tagName].Value.Where(x => x.Key > dtIgnorems);
                    if (iTemp != null && iTemp.Count() > 0)
                    {
                        var iMin = RawDataPositionCache[tagName].Value[iTemp.Min(x => x.Key)];
                        rightposition = iMin[iMin.Min(x => x.Key)];
                    }
                }
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
        /// <summary>
        /// 读取多个tag文件的RawData的值，返回Dictionary<string, Tuple<char, string>>,最多只返回pieces个值
        /// </summary>
        /// <param name="tagNames">tag名的数组</param>
        /// <param name="timestamp">时间戳</param>
        /// <param name="pieces">最多返回的个数</param>
        /// <param name="tagsRawDataValue">返回的结果</param>
        /// <returns></returns>
        public static string ReadTagsRawDataValue(string[] tagNames, DateTime timestamp, int pieces, out Dictionary<DateTime, Dictionary<string, Tuple<char, string>>> tagsRawDataValue)
        {
            string sRet = "";
            tagsRawDataValue = new Dictionary<DateTime, Dictionary<string, Tuple<char, string>>>();
            try
            {
                // A null array yields an empty result and no error.
                if (tagNames == null)
                {
                    return sRet;
                }
                foreach (var tagName in tagNames)
                {
                    if (!string.IsNullOrEmpty(tagName))
                    {
                        Dictionary<DateTime, Tuple<char, string>> currentTagRawDataValue;
                        // Only the out dictionary is used. A tag whose dictionary comes back null
                        // or empty contributes nothing.
                        ReadTagRawDataValue(tagName, timestamp, pieces, out currentTagRawDataValue);
                        if (currentTagRawDataValue != null && currentTagRawDataValue.Count != 0)
                        {
                            foreach (var item in currentTagRawDataValue)
                            {
                                if (!tagsRawDataValue.ContainsKey(item.Key))
                                {
                                    tagsRawDataValue.Add(item.Key, new Dictionary<string, Tuple<char, string>>());
                                }
                                // Tags are stored upper-cased. If two names differ only in case,
                                // the first one's value is kept.
                                if (!tagsRawDataValue[item.Key].ContainsKey(tagName.ToUpper()))
                                {
                                    tagsRawDataValue[item.Key].Add(tagName.ToUpper(), item.Value);
                                }
                            }
                        }
                    }
                }
                // pieces limits the number of distinct timestamps kept, not values per tag. For
                // example, tag A at t1 and t2 and tag B at t2 and t3, with pieces=2, keep t1 {A}
                // and t2 {A,B}. A pieces value of zero or less yields an empty result.
                tagsRawDataValue = tagsRawDataValue
                    .OrderBy(tagvalue => tagvalue.Key)
                    .Take(pieces)
                    .ToDictionary(x => x.Key, x => x.Value);
            }
            catch (Exception ex)
            {
                sRet = ex.Message + Environment.NewLine + ex.StackTrace;
            }
            if (sRet.Length > 0)
                sRet += Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
    }
}

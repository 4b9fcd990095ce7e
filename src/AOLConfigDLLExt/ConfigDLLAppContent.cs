/*
 * Merges spreadsheet dataset values into per-tag text files under RawData\TagValues, keeps the
 * on-plot timestamp registry in TimestampOnplotClass in step with those files, and deletes on-plot
 * points over given time ranges. ExcelDatasetsToTagValueFiles drives the import:
 * ConvertExcelDatasets parses the input strings, ResetGlobalirstLastTimeStamp widens the stored
 * first/last timestamps, GetExistTagNames maps tags to existing files, and each tag file is then
 * merged, sorted and rewritten. Every method returns an error string, empty on success, with
 * "Routine=" context added by AppendRoutine or by the closing block of each method.
 * TimestampOnplotClass.Read must run before the per-tag merge, and Save runs after each file is
 * rewritten. RawDataPositionCache is cleared whenever raw data changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using AOLBDUtils.BDUtils;
using AOLUtils;
using System.Text;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Convert excel dataset to raw data
        /// </summary>
        /// <param name="sExcelDatasetHeading"></param>
        /// <param name="sExcelDataRow"></param>
        /// <returns></returns>
        public static string ExcelDatasetsToTagValueFiles(string sExcelDatasetHeading, string sExcelDataRow)
        {
            // Each step returns an error string and stops the method when it is not empty. Early
            // returns inside the try add the routine name through AppendRoutine and skip the
            // closing append, so the name is added only once. The result is the merged text file
            // for every data row, plus the sorted end times appended to the raw data file when
            // that file already exists.
            string strRetMsg = "";
            ExcelDatasets xExcelDatasets;
            // Stays null when there are no data rows; the final block is guarded by
            // lstTexts.Count, so the null is never read.
            List<double> lstEndTimes = null;
            // Set inside the row loop. It stays false when there are no rows, and that also skips
            // the final append.
            bool bIsRawDataFileExsting = false;
            // Formatted end timestamps for the current row, matched by position with lstEndTimes
            // so that both can be reordered by the same permutation.
            List<string> lstTexts = new List<string>();
            try
            {
                // On failure xExcelDatasets may be only partly filled, so the method returns
                // before using it.
                strRetMsg = AOLConfigDLL.ConfigDLLAppContent.ConvertExcelDatasets(sExcelDatasetHeading, sExcelDataRow, out xExcelDatasets);
                if (strRetMsg != "")
                    return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());
                // Must run before any tag file is written, so the stored first/last range already
                // covers every dataset heading.
                strRetMsg = AOLConfigDLL.ConfigDLLAppContent.ResetGlobalirstLastTimeStamp(xExcelDatasets);
                if (strRetMsg.Length > 0)
                    return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());
                if (xExcelDatasets == null)
                    return strRetMsg;

                //Read existing tag names 
                // Key: TagName; Value: File Name
                Dictionary<string, string> dicExistTagnames;
                // Key is the tag name read from the first line of each file, and value is the file
                // name without ".txt". The file name can differ from the sanitized tag name, so
                // existing files are found through this map rather than by rebuilding the name.
                strRetMsg = AOLConfigDLL.ConfigDLLAppContent.GetExistTagNames(out dicExistTagnames);
                if (strRetMsg.Length > 0)
                    return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());

                var strDirForEachTag = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues");
                // Loads the on-plot registry that MinusTimeStamp, AddTimeStamp and Save change
                // further down.
                strRetMsg = TimestampOnplotClass.Read();
                if (strRetMsg.Length > 0)
                    return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());

                string sRawDataFile;
                // The existence of this file picks the import mode for every heading: one point
                // per heading if it exists, or one point per minute if it does not.
                strRetMsg = FileFolderUtils.Get_RawDataFromExcel_and_NoSSD_FilePathName(out sRawDataFile);
                if (strRetMsg != "")
                    return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());

                //Combine the tag values and raw data, save to txt files
                foreach (ExcelDataRow xExcelDataRow in xExcelDatasets.m_lstExcelDataRow)
                {
                    // Holds the merged points of this tag, one per timestamp, so an imported value
                    // at an existing time replaces the stored line instead of duplicating it.
                    Dictionary<DateTime, RawDataInfo> dicTimeRawData = new Dictionary<DateTime, RawDataInfo>();
                    var sbTagContents = new StringBuilder();
                    // The five header lines written here are why existing files are read from
                    // index 5 onward.
                    sbTagContents.Append(xExcelDataRow.TagName + "\r\n");//First line tag name
                    sbTagContents.Append(xExcelDataRow.Description + "\r\n");//Second line description
                    sbTagContents.Append(xExcelDataRow.UOM + "\r\n");//Third line UOM
                    sbTagContents.Append(xExcelDataRow.TagType + "\r\n");//Fourth line Tag type
                    sbTagContents.Append("TimeStamp\tOnPlot\tQuality\tValue\r\n");//Headline

                    string sTagName = xExcelDataRow.TagName.ToString().Trim();
                    string sTagNameFile = sTagName;
                    // Makes the tag name usable as a file name. It is used only for new tags,
                    // because existing tags take their stored file name at the lookup below.
                    strRetMsg = FileNames.HandleSpecialChaInFileName(ref sTagNameFile);
                    if (strRetMsg.Length > 0)
                        return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());
                    string strTagPath = string.Empty;

                    if (dicExistTagnames.Keys.Contains(sTagName))//Read existing historical tag values.
                    {
                        // Overwrites the sanitized name with the file name found on disk for this
                        // tag.
                        dicExistTagnames.TryGetValue(sTagName, out sTagNameFile);
                        strTagPath = Path.Combine(strDirForEachTag, sTagNameFile + ".txt");
                        // Any data line whose first field does not convert to a date throws here,
                        // and the catch ends the whole import with that message.
                        var strArrayValues = File.ReadAllLines(strTagPath);
                        bool bIsStartPoint = false;
                        var list_OnplotTimestamps = new List<DateTime>();
                        
                        for (int nNextIndex = 5; nNextIndex < strArrayValues.Length; nNextIndex++)
                        {
                            var strArrayFirstItem = strArrayValues[nNextIndex].Split(AOLConstants.CharTabArray);

                            var stTimeInf = Convert.ToDateTime(strArrayFirstItem[0], AOLTime.RawdataDTFormat);
                            // When a file holds the same timestamp twice, only the first line read
                            // is kept.
                            if (dicTimeRawData.Keys.Contains(stTimeInf))
                                continue;
                            // Only the first data line of the file is flagged as the start point.
                            if (nNextIndex == 5)
                                bIsStartPoint = true;
                            else
                                bIsStartPoint = false;

                            // "Y" in the second column, in any case, marks an on-plot point.
                            bool bIsOnPlotYes = string.Equals(strArrayFirstItem[1], "Y", StringComparison.InvariantCultureIgnoreCase);
                            
                            if (DateTime.TryParse(strArrayFirstItem[0], AOLTime.RawdataDTFormat, 
                                System.Globalization.DateTimeStyles.None, out DateTime dtTimeStamp))
                            {
                                if (bIsOnPlotYes)
                                    list_OnplotTimestamps.Add(dtTimeStamp);

                                // The stored line is kept word for word with a line break added,
                                // so existing points are written back unchanged unless the import
                                // replaces them.
                                dicTimeRawData.Add(dtTimeStamp, new RawDataInfo
                                {
                                    InfoToWrite = strArrayValues[nNextIndex].ToString() + AOLConstants.StringArrayNewLine[0],
                                    IsPlot = string.Equals(strArrayFirstItem[1], "Y", StringComparison.InvariantCultureIgnoreCase),
                                    Quality = strArrayFirstItem[2],
                                    StartPoint = bIsStartPoint
                                });
                            }
                        }

                        // The file is deleted here and written again from the merged dictionary
                        // after the Excel values are added.
                        File.Delete(strTagPath);
                        // Removes this file's old on-plot timestamps from the registry. Every
                        // merged on-plot point is registered again through AddTimeStamp as the
                        // file is rewritten.
                        TimestampOnplotClass.MinusTimeStamp(list_OnplotTimestamps.ToArray());
                        TimestampOnplotClass.Save();
                    }
                    else// create a new historical tag values if not existing.
                    {
                        // A tag with no matching file gets a new file named after the sanitized
                        // tag name.
                        strTagPath = Path.Combine(strDirForEachTag, sTagNameFile + ".txt");
                    }

                    //add values from Excel
                    List<DateTime> list_ALLTimestamps = dicTimeRawData.Keys.ToList<DateTime>();
                    // list_ALLTimestamps, taken just above, holds only the timestamps read from
                    // the existing file, in file order. It is used to find the point just before a
                    // clashing start time. lstEndTimes and lstTexts are reset for each row, so
                    // after the loop they hold the last row's values; they come from the shared
                    // headings and so match for every row.
                    lstEndTimes = new List<double>();
                    // Checked on every row, and the final block reads the last value, so creating
                    // this file during the import would change the mode partway through.
                    bIsRawDataFileExsting = File.Exists(sRawDataFile);
                    lstTexts.Clear();

                    ExcelDatasetHeading xExcelDatasetHeading;
                    for (int nIndexXlsHeading = 0; nIndexXlsHeading < xExcelDatasets.m_lstExcelDatasetHeading.Count; nIndexXlsHeading++)
                    {
                        xExcelDatasetHeading = xExcelDatasets.m_lstExcelDatasetHeading[nIndexXlsHeading];
                        // Headings not marked for import add no values, but their index still
                        // counts, because m_lstTagValueQuality is read by the heading index.
                        if (!xExcelDatasetHeading.IsImport)
                            continue;
                        // Each row must have one value/quality pair per heading position; a
                        // missing pair throws an index error, and the catch then returns it as the
                        // error message.
                        if (bIsRawDataFileExsting)//Excel DataSet was saved in RawData\DataFiles, only one timestamp
                        {                         //No need to Check timestamps duplicating
                            var rawDataInfo = new RawDataInfo();
                            string sInfoToWrite = string.Empty;
                            var sTime = xExcelDatasetHeading.EndDateTime.ToString(AOLTime.RawdataDTFormat);
                            // The OLE Automation date is the sort key used in the final block to
                            // order the texts appended to the raw data file.
                            lstEndTimes.Add(xExcelDatasetHeading.EndDateTime.ToOADate());
                            sInfoToWrite = sTime + "\tY\t" + xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].Quality + "\t"
                                           + xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].ValueString + "\r\n";
                            rawDataInfo.IsPlot = true;
                            rawDataInfo.InfoToWrite = sInfoToWrite;
                            rawDataInfo.Quality = xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].Quality;
                            // The indexer assigns instead of adding, so an existing point at the
                            // end time is replaced with no clash check.
                            dicTimeRawData[xExcelDatasetHeading.EndDateTime] = rawDataInfo;
                            lstTexts.Add(sTime);
                        }
                        else//Excel Dataset was not saved. Like scheduled task imported directly. Split one datetime to muliply timestamps
                        {
                            // Sets how many minute steps the dataset covers. For example,
                            // AveragePeriod 1 gives 60, so the loop below writes 61 points from
                            // StartDateTime to StartDateTime plus 60 minutes. A fractional product
                            // is rounded by Convert.ToInt64.
                            long lPeriods = Convert.ToInt64(xExcelDatasetHeading.AveragePeriod * 60);
                            // The bound is inclusive, so 0 still writes one point, which is
                            // on-plot.
                            for (long lIndex = 0; lIndex <= lPeriods; lIndex++)
                            {
                                var rawDataInfo = new RawDataInfo();
                                string sInfoToWrite = string.Empty;
                                // Only the last minute, lIndex equal to lPeriods, is on-plot
                                // ("Y"); the earlier minutes are written as "N" with the same
                                // value and quality.
                                if (lIndex == lPeriods)
                                {
                                    sInfoToWrite = xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex).ToString(AOLTime.RawdataDTFormat) + "\tY\t"
                                                                          + xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].Quality + "\t"
                                                                          + xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].ValueString + "\r\n";
                                    rawDataInfo.IsPlot = true;
                                }
                                else
                                {
                                    sInfoToWrite = xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex).ToString(AOLTime.RawdataDTFormat) + "\tN\t"
                                                                          + xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].Quality + "\t"
                                                                          + xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].ValueString + "\r\n";
                                    rawDataInfo.IsPlot = false;
                                }

                                rawDataInfo.InfoToWrite = sInfoToWrite;
                                rawDataInfo.Quality = xExcelDataRow.m_lstTagValueQuality[nIndexXlsHeading].Quality;

                                //if not exsiting, add aditional data, else, need to check if plot changed
                                if (dicTimeRawData.ContainsKey(xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex)))
                                {
                                    // A clash at the dataset's first minute is handled with care
                                    // because it borders existing data. Clashes at later minutes
                                    // are always overwritten by the else branch below.
                                    if (lIndex == 0)//The first timestamp index == 0.
                                    {
                                        // The index is found in the snapshot of file timestamps. A
                                        // result of 0 (the first stored point) or -1 keeps the
                                        // existing point at that time untouched.
                                        int nIndex = list_ALLTimestamps.IndexOf(xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex));
                                        if (nIndex >= 1)
                                        {
                                            //an existing plot value is only replaced by another plot value
                                            if (!dicTimeRawData[xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex)].IsPlot || rawDataInfo.IsPlot)
                                            {
                                                // The stored point just before the clash becomes
                                                // on-plot. That keeps the value that ended there
                                                // plotted once the clashing point is replaced.
                                                int nPreIndex = nIndex - 1;
                                                var nPreTimeStamp = list_ALLTimestamps[nPreIndex];
                                                if (dicTimeRawData.Keys.Contains(nPreTimeStamp))
                                                {
                                                    // The flag is changed on the stored RawDataInfo
                                                    // object, and the "N" to "Y" replacement changes the
                                                    // line text that will be written.
                                                    dicTimeRawData[nPreTimeStamp].IsPlot = true;
                                                    dicTimeRawData[nPreTimeStamp].InfoToWrite =
                                                        dicTimeRawData[nPreTimeStamp].InfoToWrite.Replace("N", "Y");//no need to update quality.
                                                }

                                                // The new point replaces the stored one only when
                                                // the stored point was not on-plot or the new one
                                                // is. At index 0 the new point is on-plot only when
                                                // lPeriods is 0.
                                                dicTimeRawData[xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex)] = rawDataInfo;
                                            }
                                        }
                                    }
                                    else//rest of same timestamps.
                                        dicTimeRawData[xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex)] = rawDataInfo;
                                }
                                else
                                    dicTimeRawData.Add(xExcelDatasetHeading.StartDateTime.AddMinutes(lIndex), rawDataInfo);
                            }
                        }
                    }

                    //sort the new list
                    var dicTimeRawData_Sorted = from objDic in dicTimeRawData
                                                orderby objDic.Key
                                                select objDic;


                    // OpenOrCreate together with SetLength(0) below means the file always ends up
                    // holding only the content written here.
                    using (var objTagPath_fs = new FileStream(strTagPath, FileMode.OpenOrCreate))
                    {
                        #region Not hidden
                        // Any attribute set on the file, such as hidden or read-only, is replaced
                        // by Normal before it is written.
                        if (File.GetAttributes(strTagPath) != FileAttributes.Normal)
                        {
                            File.SetAttributes(strTagPath, FileAttributes.Normal);
                        }
                        #endregion
                        objTagPath_fs.SetLength(0);
                        // Counts points since the last flush, so the text is written in batches of
                        // 1000 points instead of being built up for the whole file.
                        int _write = 0;
                        using (var objSw = new StreamWriter(objTagPath_fs))
                        {
                            foreach (KeyValuePair<DateTime, RawDataInfo> km in dicTimeRawData_Sorted)
                            {
                                _write++;
                                sbTagContents.Append(km.Value.InfoToWrite.ToString());
                                // Each on-plot point is registered under this tag; a registry
                                // error ends the import before the file is finished.
                                if (km.Value.IsPlot)
                                {
                                    strRetMsg = TimestampOnplotClass.AddTimeStamp(sTagName, km.Key);
                                    if (strRetMsg.Length > 0)
                                        return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());
                                }

                                // The first batch also carries the five header lines added to
                                // sbTagContents before the loop.
                                if (_write >= 1000)
                                {
                                    _write = 0;
                                    objSw.Write(sbTagContents.ToString());
                                    sbTagContents.Clear();
                                }
                            }

                            // Writes the remaining points, or only the header when the tag has no
                            // points at all.
                            if(sbTagContents.Length > 0)
                            {
                                objSw.Write(sbTagContents.ToString());
                                sbTagContents.Clear();
                            }
                        }
                    }
                    // Saved after each tag, so the registry on disk matches every file already
                    // rewritten if a later tag fails.
                    strRetMsg =TimestampOnplotClass.Save();
                    if (strRetMsg.Length > 0)
                        return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());

                    //clear cache
                    if (RawDataPositionCache != null)
                        RawDataPositionCache.Clear();
                }

                // Only in the single-timestamp mode are new end times appended to the raw data
                // file.
                if (bIsRawDataFileExsting && lstTexts.Count > 0)
                {
                    double[] arrEndTimes = lstEndTimes.ToArray();
                    // Starts as the identity permutation; the sort reorders it along with the end
                    // times, so it maps sorted positions back to lstTexts. For example, end times
                    // [5, 3] give indexes [1, 0].
                    int[] nIndexers = new int[arrEndTimes.Length];
                    for (int i = 0; i < nIndexers.Length; i++)
                        nIndexers[i] = i;

                    // Sorts the OLE Automation dates in ascending order and keeps nIndexers
                    // aligned with them.
                    strRetMsg = AOLUtils.AOLSort.ShellSortDoubles(ref arrEndTimes, ref nIndexers);
                    if (strRetMsg != "")
                        return AppendRoutine(strRetMsg, MethodBase.GetCurrentMethod());

                    List<string> lstLines = new List<string>();
                    // Builds the text list in ascending end-time order.
                    for (int i = 0; i < nIndexers.Length; i++)
                        lstLines.Add(lstTexts[nIndexers[i]]);

                    // The empty block does not clear the message: a failure is still returned with
                    // the routine name appended below.
                    strRetMsg = FileFolderUtils.AppendEndDateTimeListToFile(sRawDataFile, lstLines);
                    if (strRetMsg != "")
                    { }
                }
            }
            catch (Exception exc)
            {
                // Any exception, such as a bad date, a missing value index or a file error,
                // becomes the returned message with its stack trace.
                strRetMsg = exc.Message + "\r\n" + exc.StackTrace;
            }

            // Adds the routine name for messages set by the catch or by the final append, which do
            // not go through AppendRoutine.
            if (strRetMsg.Length > 0)
                strRetMsg += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + MethodBase.GetCurrentMethod().ToString();

            return strRetMsg;
        }

        /// <summary>
        /// USE THIS FUNCTION TO DELETE RAWDATA.
        /// </summary>
        /// <returns></returns>
        public static string DeleteRawData()
        {
            // Empty on success; otherwise the delete error or exception text with the routine
            // name.
            string retStr = "";
            try
            {
                // When the delete fails, the caches below are left as they were.
                retStr = FileFolderUtils.DeleteRawDataFiles();
                if (retStr != "")
                    return AppendRoutine(retStr, MethodBase.GetCurrentMethod());

                //clear cache
                if (RawDataPositionCache != null)
                    RawDataPositionCache.Clear();

                // Only the in-memory registry is emptied here; no Save call is made in this
                // method.
                if (TimestampOnplotClass.DicTimeStampsOnplot != null)
                    TimestampOnplotClass.DicTimeStampsOnplot.Clear();
            }
            catch (Exception exc)
            {
                retStr = exc.Message + "\r\n" + exc.StackTrace;
            }

            if (retStr.Length > 0)
                retStr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + MethodBase.GetCurrentMethod().ToString();

            return retStr;        
        }

        /// <summary>
        /// Widens the global first/last timestamp pair stored in RawData\FirstLastTimeStamps.txt so
        /// it covers the start and end of every dataset heading. For example, a stored first time
        /// of 2014-07-02 and a heading starting 2014-07-01 09:17:10 make the heading's start the
        /// new first time, while a later start leaves the stored value.
        /// </summary>
        private static string ResetGlobalirstLastTimeStamp(ExcelDatasets xExcelDatasets)
        {
            string retStr = string.Empty;
            var strFirstTimeStampInFile = string.Empty;
            var strLastTimeStampInFile = string.Empty;
            try
            {
                string sTimeStampsPath;
                // Cleared before the range changes, so no cached positions from the old range are
                // used later.
                if (RawDataPositionCache != null)
                    RawDataPositionCache.Clear();

                //for raw data change raw data directory, and the time stamps not in the new path
                retStr = GetFirstLastTimeStamps(Path.Combine(AppContentBase.ProjectTopDir, "RawData"), out strFirstTimeStampInFile,
                                                out strLastTimeStampInFile);
                // Empty strings from GetFirstLastTimeStamps mean no stored range, and the first
                // heading's times are then taken directly.
                if (retStr.Length > 0)
                    return AppendRoutine(retStr, MethodBase.GetCurrentMethod());
                foreach (var objDataset in xExcelDatasets.m_lstExcelDatasetHeading)
                {
                    // The first timestamp only moves earlier: it is replaced when nothing is
                    // stored or when the stored time is later than this heading's start.
                    if (string.IsNullOrEmpty(strFirstTimeStampInFile) || DateTime.Compare(Convert.ToDateTime(
                                  strFirstTimeStampInFile, AOLTime.RawdataDTFormat), objDataset.StartDateTime) > 0)
                    {
                        strFirstTimeStampInFile = objDataset.StartDateTime.
                                   ToString(AOLTime.RawdataDTFormat);
                    }

                    // The last timestamp only moves later: it is replaced when nothing is stored
                    // or when the stored time is earlier than this heading's end.
                    if (string.IsNullOrEmpty(strLastTimeStampInFile) || DateTime.Compare(Convert.ToDateTime
                               (strLastTimeStampInFile, AOLTime.RawdataDTFormat), objDataset.EndDateTime) < 0)
                    {
                        strLastTimeStampInFile = objDataset.EndDateTime
                                                        .ToString(AOLTime.RawdataDTFormat);
                    }
                }
                // The file holds two lines: the first timestamp, then the last, both in the raw
                // data format.
                var sb = new StringBuilder();
                sb.Append(strFirstTimeStampInFile + AOLConstants.StringArrayNewLine[0]);
                sb.Append(strLastTimeStampInFile + AOLConstants.StringArrayNewLine[0]);
                sTimeStampsPath = string.Empty;
                sTimeStampsPath = Path.Combine(Path.Combine(AppContentBase.ProjectTopDir, "RawData"), "FirstLastTimeStamps.txt");
                // Deleted first so the save writes a fresh file.
                if (File.Exists(sTimeStampsPath))
                    File.Delete(sTimeStampsPath);
                retStr = AppUtils.SaveAppSettings(sTimeStampsPath, sb.ToString());
                // The empty block keeps the save error in retStr, and it is still returned with
                // the routine name.
                if (retStr != "")
                { }
            }
            catch (Exception exc)
            {
                retStr = exc.Message + "\r\n" + exc.StackTrace;
            }

            if (retStr.Length > 0)
                retStr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + MethodBase.GetCurrentMethod().ToString();

            return retStr;
        }

        /// <summary>
        /// Maps each tag name to its file name by reading the first line of every ".txt" file in
        /// RawData\TagValues, creating the folder when it is missing. Files of five lines or fewer
        /// hold only the header and are skipped. For such a tag, ExcelDatasetsToTagValueFiles
        /// treats the tag as new and truncates the file of the same sanitized name.
        /// </summary>
        private static string GetExistTagNames(out Dictionary<string, string> dicExistTagnames)
        {
            string retStr = string.Empty;
            dicExistTagnames = new Dictionary<string, string>();
            try
            {
                // Holds _objLocked for the folder creation and the whole scan, so other code
                // locking the same object does not run during it.
                lock (_objLocked)
                {
                    var strDirForEachTag = AppContentBase.ProjectTopDir + "/RawData/TagValues";
                    if (!Directory.Exists(strDirForEachTag))
                        Directory.CreateDirectory(strDirForEachTag);

                    foreach (var sFile in Directory.EnumerateFiles(strDirForEachTag, "*.txt"))//The directory can have any types of files.
                    {
                        string[] sAllLines = File.ReadAllLines(sFile);
                        // More than 5 lines means the header plus at least one data line.
                        if (sAllLines != null && sAllLines.Length > 5)
                        {
                            var sFileName = Path.GetFileNameWithoutExtension(sFile);//rm: get rid of .txt part.
                            // Leading '<' and trailing '>' characters are removed, so "<TIC101>"
                            // and "TIC101" give the same key.
                            var sTagName = sAllLines[0].TrimStart('<').TrimEnd('>');//tag name will strim remove all <>
                            // When two files carry the same tag name, the first file enumerated
                            // wins.
                            if (!dicExistTagnames.Keys.Contains(sTagName))//foreach could have tag repead. can not use strart with, Raise.
                                dicExistTagnames.Add(sTagName, sFileName);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                retStr = exc.Message + "\r\n" + exc.StackTrace;
            }

            if (retStr.Length > 0)
                retStr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + MethodBase.GetCurrentMethod().ToString();

            return retStr;
        }

        /// <summary>
        /// convert excel dataset to raw data
        /// </summary>
        /// <param name="sExcelDatasetHeading"></param>
        /// <param name="sExcelDataRow"></param>
        /// <param name="xExcelDatasets"></param>
        /// <returns></returns>
        private static string ConvertExcelDatasets(string sExcelDatasetHeading, string sExcelDataRow, out ExcelDatasets xExcelDatasets)
        {
            // Always assigned a new object, so callers get a non-null result even when parsing
            // fails partway through.
            string retStr = string.Empty;
            xExcelDatasets = new ExcelDatasets();

            var sTimeZone = string.Empty;
            try
            {
                #region Pre-Process ExcelDatasetHeading
                // heading: dataset name, start time, end time, average period, note1, note2, note3
                //dataset1;2014-07-01 09:17:10;2014-07-05 09:17:10;60;Test Excel1 to Raw data;;;
                var sArrayHeadingLines = sExcelDatasetHeading.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                // Each non-empty line makes one heading, in input order; that order is the index
                // used to read each row's values.
                foreach (var sHeadLine in sArrayHeadingLines)
                {
                    var xExcelDatasetHeading = new ExcelDatasetHeading();
                    // Fields are taken by position; extra fields past index 8 are ignored and
                    // missing trailing fields keep their defaults.
                    var sTokens = sHeadLine.Split(AOLConstants.CharArraySemicolon);
                    // Start and end dates are parsed with en-US culture, while AveragePeriod uses
                    // the current culture; a bad token throws and ends the parse.
                    for (int i = 0; i < sTokens.Length; i++)
                    {
                        // IsImport is true only for the exact text "True"; any other spelling, or
                        // a missing field, leaves the heading out of the import.
                        if (i == 0)
                            xExcelDatasetHeading.DatasetName = sTokens[i].ToString();
                        else if (i == 1)
                            xExcelDatasetHeading.StartDateTime = Convert.ToDateTime(sTokens[i], AOLConstants.Culture_enUS);
                        else if (i == 2)
                            xExcelDatasetHeading.EndDateTime = Convert.ToDateTime(sTokens[i], AOLConstants.Culture_enUS);
                        else if (i == 3)
                            xExcelDatasetHeading.AveragePeriod = Convert.ToDouble(sTokens[i]);
                        else if (i == 4)
                            xExcelDatasetHeading.Note1 = sTokens[i].ToString();
                        else if (i == 5)
                            xExcelDatasetHeading.Note2 = sTokens[i].ToString();
                        else if (i == 6)
                            xExcelDatasetHeading.Note3 = sTokens[i].ToString();
                        else if (i == 7)
                            xExcelDatasetHeading.IsImport = sTokens[i].ToString() == "True" ? true : false;
                        else if (i == 8)
                            xExcelDatasetHeading.HasData = sTokens[i].ToString() == "False" ? true : false;
                    }

                    xExcelDatasets.m_lstExcelDatasetHeading.Add(xExcelDatasetHeading);
                }
                #endregion Pre-Process ExcelDatasetHeading

                #region Pre-Process ExcelDataRow
                //EX:
                //tag,description,UOM, type,formula(option),dataset1value,quality (|), dataset2value,quality (|),dataset3value,quality
                //TIC101,Notes for TIC101s,MM,FQC,NULL,24.35,Good,7.7,Good,9.9,Good
                var sArrayDataLines = sExcelDataRow.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                // Each non-empty line becomes one ExcelDataRow; blank lines are dropped by the
                // split.
                foreach (var sLine in sArrayDataLines)
                {
                    var xExcelDataRow = new ExcelDataRow();
                    // The first five fields are text; only field 5 holds the values, and any field
                    // after it is ignored.
                    var sTokens = sLine.Split(AOLConstants.CharArraySemicolon);
                    for (int i = 0; i < sTokens.Length; i++)
                    {
                        if (i == 0)
                            xExcelDataRow.TagName = sTokens[i].ToString();
                        else if (i == 1)
                            xExcelDataRow.Description = sTokens[i].ToString();
                        else if (i == 2)
                            xExcelDataRow.UOM = sTokens[i].ToString();
                        else if (i == 3)
                            xExcelDataRow.TagType = sTokens[i].ToString();
                        else if (i == 4)
                            xExcelDataRow.Formula = sTokens[i].ToString();
                        else if (i == 5)//101.24, DANValues
                        {
                            // Field 5 holds one entry per heading, split by the Char182Array
                            // separator; empty entries are dropped, which can shift later values
                            // to the wrong heading index.
                            var sTokens2 = sTokens[i].ToString().Split(AOLConstants.Char182Array, StringSplitOptions.RemoveEmptyEntries);
                            var xTagValueQuality = new TagValueQuality();
                            for (int j = 0; j < sTokens2.Length; j++)
                            {
                                // Each entry is "value<TAB>quality".
                                var sTokens3 = sTokens2[j].Split(AOLConstants.CharTabArray);
                                for (int k = 0; k < sTokens3.Length; k++)
                                {
                                    if (k == 0)
                                    {
                                        // A new pair is started for each entry and added only once
                                        // its quality part is read, so an entry with no tab adds
                                        // nothing.
                                        xTagValueQuality = new TagValueQuality();
                                        var sValue = sTokens3[k].ToString();
                                        xTagValueQuality.ValueString = sValue;
                                    }
                                    else if (k == 1)
                                    {
                                        xTagValueQuality.Quality = sTokens3[k].ToString();
                                        // Pairs are stored in entry order, so the list index lines
                                        // up with the heading index used by
                                        // ExcelDatasetsToTagValueFiles.
                                        xExcelDataRow.m_lstTagValueQuality.Add(xTagValueQuality);
                                    }
                                }
                            }
                        }
                    }
                    xExcelDatasets.m_lstExcelDataRow.Add(xExcelDataRow);
                }
                #endregion Pre-Process ExcelDataRow

            }
            catch (Exception exc)
            {
                // Returns the exception text; the rows and headings parsed before the failure stay
                // in xExcelDatasets.
                retStr = exc.Message + "\r\n" + exc.StackTrace;
            }

            if (retStr.Length > 0)
                retStr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + MethodBase.GetCurrentMethod().ToString();

            return retStr;
        }

        /// <summary>
        /// Parses two text blocks: tag details, one semicolon-separated line per tag into
        /// list_tagsInfo, and time/value data, one line per tag keyed by tag name in
        /// dic_tagsTimeValue. Both outputs are always created, so they are non-null even when
        /// parsing fails.
        /// </summary>
        private static string ConvertToHistorianData(string strTagInfo, string strTimeValueInfo, out List<TagForPlantDataImport> list_tagsInfo,
                                                out Dictionary<string, List<HistorianValueQuality>> dic_tagsTimeValue)
        {
            string retStr = string.Empty;
            list_tagsInfo = new List<TagForPlantDataImport>();
            dic_tagsTimeValue = new Dictionary<string, List<HistorianValueQuality>>();
            var sTimeZone = string.Empty;
            try
            {
                //rm4: Tag info
                //EX:
                //tag;description;DCSIMSUnits;Rev Exp;Current;Exp;Active;Low Limit;UpperLimit;
                var strArrayTagInfoLines = strTagInfo.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in strArrayTagInfoLines)
                {
                    var tag = new TagForPlantDataImport();
                    // Fields are read by position; fields past index 6 are ignored, and missing
                    // ones keep their defaults.
                    var sTokens = line.Split(AOLConstants.CharArraySemicolon);
                    for (int i = 0; i < sTokens.Length; i++)
                    {
                        if (i == 0)//rm4.1:tag name
                            tag.TagName = sTokens[i].ToString();
                        else if (i == 1)//rm4.2:Description
                            tag.Description = sTokens[i];
                        else if (i == 2)//rm4.3:DCSIMSUnits
                            tag.DcsImsUnits = sTokens[i];
                        else if (i == 3)//rm4.4:TagType - Updates value from Excel with Quality notation
                            tag.TagType = sTokens[i];
                        else if (i == 4)//rm4.5:rm4:datetime,db number,point,vb dimensioned name
                            tag.DataSource = sTokens[i];
                        else if (i == 5)//rm4.6:Low limit
                            tag.LowLimit = sTokens[i];
                        else if (i == 6)//rm4.7:Upper limit
                            tag.UpperLimit = sTokens[i];
                    }
                    list_tagsInfo.Add(tag);
                }
                

                //rm: tag value time
                //EX:
                // rm5: time and values
                //2014-08-06 15:26:40.250 	36.7291135352484 	Q100
                //2014-08-06 15:26:40.750 	0.127014226280942 	Q102
                //2014-08-06 15:26:40.990 	1367 	Q107
                var strArrayLines = strTimeValueInfo.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                // Each line is "tagname|entries", where the entries are tab-separated and each
                // entry is "time;value;quality;status".
                foreach (var line in strArrayLines)
                {
                    string sTagName = string.Empty;
                    string sTagValue = string.Empty;
                    var list_historianValueQuality = new List<HistorianValueQuality>();
                    // Empty pieces are removed, so a line with no text after the bar gives a tag
                    // with an empty value list.
                    var sTokens = line.Split(AOLConstants.CharArrayVerticalBar, StringSplitOptions.RemoveEmptyEntries);
                    if (sTokens.Length >= 1)
                        sTagName = sTokens[0];
                    if (sTokens.Length > 1)
                        sTagValue = sTokens[1];
                    var sTokens2 = sTagValue.Split(AOLConstants.CharTabArray, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < sTokens2.Length; i++)
                    {
                        // Value is parsed with en-US culture and Status as an integer; a bad token
                        // in either throws and ends the whole parse with an error.
                        var sTokens3 = sTokens2[i].Split(AOLConstants.CharArraySemicolon);
                        var historianValueQuality = new HistorianValueQuality();
                        for (int j = 0; j < sTokens3.Length; j++)
                        {
                            if (j == 0)
                            {
                                if (DateTime.TryParse(sTokens3[j], AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out DateTime dt))
                                    historianValueQuality.Time = dt;
                                else
                                    continue;
                            }
                            else if (j == 1)
                                historianValueQuality.Value = Convert.ToDouble(sTokens3[j], AOLConstants.Culture_enUS);
                            else if (j == 2)
                            {
                                historianValueQuality.Quality = sTokens3[j];
                            }
                            else if (j == 3)
                                historianValueQuality.Status = Convert.ToInt32(sTokens3[j]);
                        }
                        // One HistorianValueQuality is added per tab-separated entry, in input
                        // order.
                        list_historianValueQuality.Add(historianValueQuality);
                    }
                    // Add throws on a repeated tag name, and the catch then returns that as the
                    // error.
                    dic_tagsTimeValue.Add(sTagName, list_historianValueQuality);
                }
            }
            catch (Exception exc)
            {
                retStr = exc.Message + "\r\n" + exc.StackTrace;
            }

            if (retStr.Length > 0)
                retStr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + MethodBase.GetCurrentMethod().ToString();

            return retStr;
        }

        /// <summary>
        /// Last two time stamps for each deleted timestamp.
        /// ascending.
        /// </summary>
        /// <param name="tagsWithTimeRange">
        /// tag1, datetime, everydatetime's last two timestamp in the ascending order.
        /// </param>
        /// <returns></returns>
        public static string DeleteTagRawDataTXT(Dictionary<string, Dictionary<DateTime, DateTime>> tagsWithTimeRange)
        {
            // For each tag, removes on-plot ("Y") lines whose time falls inside any of the given
            // ranges. Each range runs from a key to its value, widened by
            // RegularedTimestampLowerLimit and RegularedTimestampUpperLimit. "N" lines are held
            // until the next "Y" line and share its fate. Header lines and lines outside the
            // ranges are kept, the file is rewritten, and the removed timestamps are taken out of
            // the on-plot registry.
            string retStr = string.Empty;
            IEnumerable<string> fileObject = new List<string>();
            try
            {
                var sDir = Path.Combine(AppContentBase.ProjectTopDir, "RawData","TagValues");
                // Listed once up front; only tags whose file path is in this list are processed.
                fileObject = Directory.EnumerateFiles(sDir, "*.txt").ToList();
                if (fileObject.Count() <= 0)
                    return retStr;
                // An empty request changes nothing and returns success without saving the
                // registry.
                if (tagsWithTimeRange.Keys.Count == 0)
                    return retStr;

                var list_DeleteTimeStampLines = new List<DateTime>();

                // Each tag's inner dictionary must hold at least one range: First() on an empty
                // one throws, and the catch turns that into the returned message.
                foreach (var objTagTime in tagsWithTimeRange)//file name mine
                {
                    var sTagName = objTagTime.Key;
                    // The file name comes from the sanitized tag name, unlike the import, which
                    // looks up the stored file name.
                    retStr = FileNames.HandleSpecialChaInFileName(ref sTagName);
                    if (retStr.Length > 0)
                        return AppendRoutine(retStr, MethodBase.GetCurrentMethod());
                    var sTagPath = Path.Combine(sDir, sTagName + ".txt");
                    

                    // The path built with the same folder matches the form returned by
                    // EnumerateFiles, so the Contains check works.
                    if (fileObject.Contains(sTagPath))
                    {
                        var sRegLines = File.ReadAllLines(sTagPath);
                        if (sRegLines == null)
                            return retStr;

                        var list_SavedLines = new List<string>();
                        // Buffers "N" lines seen since the last "Y" line. They are written only if
                        // the next "Y" line is kept; otherwise they are discarded with it, and any
                        // left at the end of the file are not written.
                        var list_TimeStampsNeedDelete = new List<string>();

                        // firstTime is the earliest range start.
                        DateTime firstTime = objTagTime.Value.Select(x => x.Key).OrderBy(x => x).ToArray().First();
                        // lastTime is the end of the range whose start is latest.
                        DateTime lastTime = objTagTime.Value[objTagTime.Value.Select(x => x.Key).OrderBy(x => x).ToArray().Last()];

                        // The active range starts as the earliest one; nTimeIndex walks the ranges
                        // in ascending start order.
                        DateTime lower = RegularedTimestampLowerLimit(firstTime);
                        DateTime uppper = RegularedTimestampUpperLimit(objTagTime.Value[firstTime]);

                        list_DeleteTimeStampLines.Clear();
                        int nTimeIndex = 0;
                        
                        // The scan keeps the original line order, so the rewritten file stays in
                        // the same order.
                        for (int i = 0; i < sRegLines.Length; i++)
                        {
                            if (sRegLines[i].ToString().IndexOf("<") < 0 &&
                                sRegLines[i].ToString().IndexOf(">") < 0 && i > 4)
                            {
                                var sTokens = sRegLines[i].ToString().Split(AOLConstants.CharTabArray);
                                // Data lines with fewer than four tab fields are left out of the
                                // rewritten file.
                                if (sTokens != null && sTokens.Length >= 4)
                                {
                                    if (sTokens[1].Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // An on-plot line whose time does not parse is dropped,
                                        // along with the "N" lines held before it.
                                        if (DateTime.TryParse(sTokens[0], AOLTime.RawdataDTFormat, System.Globalization.DateTimeStyles.None, out DateTime dtCurrent))
                                        {
                                            // Points before the first range are kept, along with
                                            // the "N" lines held before them.
                                            if (DateTime.Compare(dtCurrent, firstTime) < 0)
                                            {
                                                list_SavedLines.AddRange(list_TimeStampsNeedDelete);
                                                list_TimeStampsNeedDelete.Clear();
                                                list_SavedLines.Add(sRegLines[i].ToString());
                                                continue;
                                            }

                                            // The first point after lastTime ends the scan: it and
                                            // every line after it are copied unchanged.
                                            if (DateTime.Compare(dtCurrent,lastTime) > 0)
                                            {
                                                list_SavedLines.AddRange(list_TimeStampsNeedDelete);
                                                list_TimeStampsNeedDelete.Clear();
                                                var nArray2 = new string[sRegLines.Length - i];
                                                Array.Copy(sRegLines, i, nArray2, 0, sRegLines.Length - i);
                                                list_SavedLines.AddRange(nArray2);
                                                break;
                                            }

                                            // Moves to the next range while the point is past the
                                            // current upper limit, stopping at the last range, so
                                            // the points can be matched in one pass.
                                            while (dtCurrent > uppper && nTimeIndex < (objTagTime.Value.Select(x => x.Key).OrderBy(x => x).ToArray().Length - 1))
                                            {
                                                nTimeIndex++;
                                                lower = RegularedTimestampLowerLimit
                                                    (objTagTime.Value.Select(x => x.Key).OrderBy(x => x).ToArray()[nTimeIndex]);
                                                uppper = RegularedTimestampUpperLimit
                                                    (objTagTime.Value[objTagTime.Value.Select(x => x.Key).OrderBy(x => x).ToArray()[nTimeIndex]]);
                                            }
                                            // A point that falls between two ranges, below the
                                            // next lower limit, is kept.
                                            if (dtCurrent < lower)
                                            {
                                                list_SavedLines.AddRange(list_TimeStampsNeedDelete);
                                                list_TimeStampsNeedDelete.Clear();
                                                list_SavedLines.Add(sRegLines[i].ToString());
                                            }
                                            else
                                            {
                                                // A point inside a range is removed; its time is
                                                // kept for the registry update and the "N" lines
                                                // held before it are dropped.
                                                list_DeleteTimeStampLines.Add(dtCurrent);//put in the list,
                                                list_TimeStampsNeedDelete.Clear();
                                            }
                                        }
                                        else
                                            list_TimeStampsNeedDelete.Clear();
                                    }
                                    else if (sTokens[1].Equals("N", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Held until the next on-plot line decides whether these
                                        // are kept.
                                        list_TimeStampsNeedDelete.Add(sRegLines[i].ToString());
                                    }

                                }
                            }
                            else
                            {
                                // Header and marker lines go straight to the output.
                                list_SavedLines.Add(sRegLines[i].ToString());
                            }
                        }

                        // Takes the removed on-plot times out of the registry; Save below persists
                        // the change.
                        TimestampOnplotClass.MinusTimeStamp(list_DeleteTimeStampLines.ToArray());//remove on synch.
                        list_DeleteTimeStampLines.Clear();

                        File.Delete(sTagPath);
                        // The header lines are always kept, so the file is written again whenever
                        // it had any lines.
                        if (list_SavedLines.Count > 0)
                        {
                            // Lines are joined with CRLF and end with one, the same line ending
                            // the import writes.
                            File.WriteAllText(sTagPath, string.Join("\r\n", list_SavedLines) + "\r\n");
                        }
                    }//if (arrayTxtFiles.Contains(sTagPath))
                }

                // Saved once after all tags are processed.
                retStr = TimestampOnplotClass.Save();
                if (retStr.Length > 0)
                    return AppendRoutine(retStr, MethodBase.GetCurrentMethod());

                // The empty block keeps the sync error in retStr, and it is returned with the
                // routine name appended.
                retStr = FileFolderUtils.SynchWithTimeStampsOnplot();
                if (retStr != "")
                { }
            }
            catch (Exception exc)
            {
                retStr = exc.Message + "\r\n" + exc.StackTrace;
            }

            if (retStr.Length > 0)
                retStr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + MethodBase.GetCurrentMethod().ToString();

            return retStr;        
        }

        /// <summary>
        /// Uses the same "Routine=Class.Method" suffix as the closing block of each method, so
        /// every error names the method that returned it.
        /// </summary>
        private static string AppendRoutine(string sMessage, MethodBase method)
        {
            return sMessage + "\r\nRoutine=" + method.ReflectedType.Name + "." + method.ToString();
        }
      }
}

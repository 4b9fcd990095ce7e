/*
 * Reads and maintains data-conditioning runs, each kept in a folder named after the run under
 * ProjectPath\ConditionedData. GetDCRunInputs splits a run's InputForDCRun.txt into its "Table-"
 * blocks. GetConditiondDatasetList reads ConditionedDataSetList.txt and puts the data file name in
 * front of each dataset line, taken from the file names in the ConditionedByTimeStamps subfolder.
 * The delete, cleanup and unused-run methods build on that list and compare it with dataset names
 * stored in the ResultSets table, then remove content lines, per-timestamp files or whole run
 * folders. The private loaders copy setup values and sections from TheProjInfo into instance
 * fields, in the order setup, sections, tags. Each method returns an empty string on success, or
 * an error message with the class and method name appended.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AOLLocalization.Properties;
using AOLUtils;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Reads the named run's input file and hands back its blocks. Block 0 is the header that
        /// StringUtils.ParseHeader reads. Blocks 1 to 3 are taken by position as setup, tags and
        /// sections. Any later block is assigned by the name on its first line. Returns an empty
        /// string on success; otherwise it returns an error message and the out values keep their
        /// defaults.
        /// </summary>
        public static string GetDCRunInputs(string sDCRName, out string sVersion,
         out string sDelimiter,
          out string sCultureOfDataSource,
          out string sSetupContent, out string sTagsContent,
          out string sSectionsContent,
          out string sBadDataSlicesContent,
          out string sBadDataSliceTagsContent,
          out string sPatternsContent,
          out string sPatternTagsContent,
          out string sPatternMatchContent,
          out string sUnitsTypesContent,
          out string sUnitsContent)
        {
            // Error text collected along the way; empty means no error so far, and the code jumps
            // to Proc_Exit as soon as it becomes non-empty.
            var sReturn = "";
            bool bDesignDataSrcAsLastGroup;
            string sFileContent;
            sDelimiter = "";
            sVersion = "";
            // Every out value gets a default before the try, so callers see defined values on
            // every error path. The culture is "en-US" until ParseHeader overwrites it.
            sCultureOfDataSource = "en-US";
            sSetupContent = "";
            sTagsContent = "";
            sSectionsContent = "";
            sBadDataSlicesContent = "";
            sBadDataSliceTagsContent = "";
            sPatternsContent = "";
            sPatternTagsContent = "";
            sPatternMatchContent = "";
            sUnitsTypesContent = "";
            sUnitsContent = "";

            try
            {
                // The input file path is ProjectPath\ConditionedData\<sDCRName>\InputForDCRun.txt.
                var sDCRInputFileName = Path.Combine(ProjectPath, "ConditionedData", sDCRName, "InputForDCRun.txt");
                if (!File.Exists(sDCRInputFileName))
                {
                    sReturn = string.Format(Resources.DataConditioningRunInputFileDoesNotExist, sDCRInputFileName);
                    goto Proc_Exit;
                }

                if (!FileFolderUtils.GetFileContent(sDCRInputFileName, out sFileContent))
                {
                    sReturn = string.Format(Resources.FailedToGetTheContentOfDataConditioningRunInputFile, sDCRInputFileName);
                    goto Proc_Exit;
                }

                if (sFileContent.Length == 0)
                {
                    sReturn = string.Format(Resources.TheContentOfDataConditioningRunInputFileIsEmpty, sDCRInputFileName);
                    goto Proc_Exit;
                }

                // The separator takes up a blank line and the word "Table-", so each later block
                // starts directly with its table name. For example,
                // "hdr\r\n\r\nTable-UNITS\r\nrow" splits into "hdr" and "UNITS\r\nrow".
                // RemoveEmptyEntries drops empty pieces.
                var tblSections = sFileContent.Split(new[] { "\r\n\r\nTable-" }, StringSplitOptions.RemoveEmptyEntries);
                if (tblSections[0].Length == 0)
                {
                    sReturn = Resources.FileHeaderCannotBeBlank;
                    goto Proc_Exit;
                }

                // ParseHeader fills the version, delimiter and culture of the data source. The
                // design-data flag it also returns is not used here. A non-empty return is an
                // error message and ends the method.
                sReturn = StringUtils.ParseHeader(tblSections[0], out sVersion, out sDelimiter, out sCultureOfDataSource,
                    out bDesignDataSrcAsLastGroup);
                if (sReturn != "")
                {
                    goto Proc_Exit;
                }

                // These three blocks must come first, in this order. A file with fewer than four
                // blocks throws IndexOutOfRangeException, which the catch below turns into a
                // message.
                sSetupContent = tblSections[1];
                sTagsContent = tblSections[2];
                sSectionsContent = tblSections[3];
                string sContentBlockImmediatelyBeforeDataSlice = "";
                // Each later block is matched by its first line, ignoring case. The whole
                // comparison is used, so "UNITS" does not match "UNITSTYPES". Unknown names are
                // ignored. If a name appears twice, the last block wins. The stored text includes
                // the name line.
                for (int i = 4; i < tblSections.Length; i++)
                {
                    // Because the split already removed "Table-", the first line of the block is
                    // just the table name.
                    sContentBlockImmediatelyBeforeDataSlice = tblSections[i].Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None)[0];
                    if (string.Equals(sContentBlockImmediatelyBeforeDataSlice, "BADDATASLICES", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int idx = i + 0;
                        sBadDataSlicesContent = tblSections[idx];
                    }
                    else if (string.Equals(sContentBlockImmediatelyBeforeDataSlice, "BADDATASLICETAGS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int idx = i + 0;
                        sBadDataSliceTagsContent = tblSections[idx];
                    }
                    else if (string.Equals(sContentBlockImmediatelyBeforeDataSlice, "PATTERNS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int idx = i + 0;
                        sPatternsContent = tblSections[idx];
                    }
                    else if (string.Equals(sContentBlockImmediatelyBeforeDataSlice, "PATTERNTAGS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int idx = i + 0;
                        sPatternTagsContent = tblSections[idx];
                    }
                    else if (string.Equals(sContentBlockImmediatelyBeforeDataSlice, "PATTERNMATCHS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int idx = i + 0;
                        sPatternMatchContent = tblSections[idx];
                    }
                    else if (string.Equals(sContentBlockImmediatelyBeforeDataSlice, "UNITSTYPES", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int idx = i + 0;
                        sUnitsTypesContent = tblSections[idx];
                    }
                    else if (string.Equals(sContentBlockImmediatelyBeforeDataSlice, "UNITS", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int idx = i + 0;
                        sUnitsContent = tblSections[idx];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes its message followed by its stack trace, so the method
                // returns an error instead of throwing.
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

        // Shared exit. A non-empty error gets "Routine=" followed by the class name and the
        // method's signature text, so the caller can tell where the failure came from.
        Proc_Exit:
            if (sReturn.Length > 0)
            {
                sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                          MethodBase.GetCurrentMethod();
            }

            return sReturn;
        }

        public static string GetConditiondDatasetList(string sDCRName, out string sFileContent)
        {
            var sReturn = "";
            sFileContent = "";

            try
            {
                if (string.IsNullOrEmpty(sDCRName))
                {
                    sReturn = Resources.DataConditionRunNameCannotBeBlank;
                    goto Proc_Exit;
                }

                var ruleFolderPath = Path.Combine(ProjectPath, "ConditionedData", sDCRName);
                var datalistfullname = Path.Combine(ruleFolderPath, "ConditionedDataSetList.txt");
                List<string> lstfilename;
                string[] outdataarray;

                // This GetFileContent overload reports failure as a non-empty message rather than
                // a bool.
                sReturn = FileFolderUtils.GetFileContent(out sFileContent, datalistfullname);
                if (sReturn != "")
                {
                    goto Proc_Exit;
                }
                // A blank or whitespace-only list counts as success and is returned without
                // change.
                if (string.IsNullOrWhiteSpace(sFileContent))
                {
                    goto Proc_Exit;
                }

                // Gets the names, without extension, of the .txt files in ConditionedByTimeStamps;
                // each name holds a timestamp and a data name.
                sReturn = FileFolderUtils.GetFileNameListWOExt(Path.Combine(ruleFolderPath,
                    "ConditionedByTimeStamps"), "*.txt", out lstfilename);
                if (sReturn != "")
                {
                    goto Proc_Exit;
                }

                // Maps the timestamp part of each file name to its data name. The first 16
                // characters are the key, character 16 is skipped, and the rest is the value. A
                // 22-character name gives a key from characters 0 to 15 and a value from 17 to 21.
                // Names of 17 characters or fewer are skipped. A repeated timestamp makes Add
                // throw, and the catch reports it.
                var dataTimeStrdatafilename = new Dictionary<string, string>();
                foreach (var item in lstfilename)
                {
                    if (item.Length >= 18)
                    {
                        var strtm = item.Substring(0, 16);
                        var strdatafilename = item.Substring(17);
                        if (!string.IsNullOrWhiteSpace(strdatafilename))
                        {
                            dataTimeStrdatafilename.Add(strtm, strdatafilename);
                        }
                    }
                }

                // StringSplitOptions.None keeps blank lines, so array indexes equal line numbers.
                // Content with fewer than three lines throws at index 2, which the catch reports.
                outdataarray = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                // The header line gets a leading Name column, so it lines up with the data lines
                // that are prefixed below.
                outdataarray[2] = "Name" + AOLConstants.StringSemicolon + outdataarray[2];
                for (var i = 3; i < outdataarray.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(outdataarray[i]))
                    {
                        var ls = outdataarray[i].Split(AOLConstants.CharArraySemicolon);
                        if (ls.Length != 9)
                        { sReturn = string.Format(Resources.LineContainsFieldsNotAsExpected, outdataarray[i], ls.Length.ToString(), "9"); goto Proc_Exit; }
                        if (!dataTimeStrdatafilename.ContainsKey(ls[1]))
                        { sReturn = string.Format(Resources.TheCorrespondingConditionedDataFileForTimeStampDoesNotExist, ls[1]); goto Proc_Exit; }
                        outdataarray[i] = dataTimeStrdatafilename[ls[1]] + AOLConstants.StringSemicolon + outdataarray[i];
                    }
                }

                // The lines are joined back with CRLF, whatever line breaks the file used.
                sFileContent = String.Join("\r\n", outdataarray);
            }
            catch (Exception ex)
            {
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

            Proc_Exit:
                if (sReturn.Length > 0)
                {
                    sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                              MethodBase.GetCurrentMethod();
                }

                return sReturn;
        }

        /// <summary>
        /// Removes each dataset named in NameOrTimestamp from the run. It removes the dataset's
        /// timestamp lines from every file in ConditionedByTagNames, deletes its file in
        /// ConditionedByTimeStamps, and removes its line from ConditionedDataSetList.txt. It then
        /// deletes the distance data database files if they exist.
        /// </summary>
        public static string DeleteDatasetByNameOrTimestamp(string sDCRName, params string[] NameOrTimestamp)
        {
            var sReturn = "";
            string sFilename, sDCRpath, strData;
            var nameList = new List<string>();
            var dataNameList = new List<string>();
            var tsonlyList = new List<string>();
            var tsList = new List<DateTime>();
            var tsListtodisplay = new List<string>();
            var idx = 0;
            var nameListtobeRemoved = new List<string>();
            var dataNameListtobeRemoved = new List<string>();
            var tsListtobeRemoved = new List<DateTime>();
            var tsStringtobedeleted = new List<string>();
            var tstodelete = new List<string>();
            string filepath = "";

            try
            {
                if (string.IsNullOrEmpty(sDCRName))
                {
                    sReturn = Resources.DataConditionRunNameCannotBeBlank;
                    goto Proc_Exit;
                }

                sDCRpath = Path.Combine(ProjectPath, "ConditionedData", sDCRName);

                // Uses the prefixed list, so each row holds the data name at field 0, the original
                // first field at 1 and the timestamp at 2.
                sReturn = GetConditiondDatasetList(sDCRName, out strData);
                if (sReturn != "")
                {
                    goto Proc_Exit;
                }

                if (string.IsNullOrEmpty(strData))
                {
                    goto Proc_Exit;
                }

                DateTime datatimeitem;
                var tempArray = strData.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                if (tempArray == null || tempArray.Length == 0)
                {
                    goto Proc_Exit;
                }
                // Rows from index 2 with at least four fields are added to five parallel lists.
                // The same index refers to the same dataset in every list, which is what the
                // IndexOf lookups below depend on.
                for (var i = 2; i < tempArray.Length; i++)
                {
                    var items = tempArray[i].Split(AOLConstants.CharArraySemicolon);
                    if (items.Count() >= 4)
                    {
                        AOLTime.ConditionedDataFileNameToDateTime(items[2], out datatimeitem);
                        if (sReturn.Length <= 0)
                        {
                            nameList.Add(items[0]);
                            dataNameList.Add(items[1]);
                            tsonlyList.Add(items[2]);
                            tsList.Add(datatimeitem);
                            // "timestamp name" is the form used as the file name in
                            // ConditionedByTimeStamps when the files are deleted below.
                            tsListtodisplay.Add(items[2] + " " + items[0]);
                        }
                    }
                }

                // Each argument is tried in turn. First, if it parses as a date, either through
                // DateTime.TryParse with the current culture or through the conditioned-data
                // file-name conversion (an empty return means success), and that date equals a
                // dataset timestamp, that dataset wins. Otherwise the argument is matched against
                // the data name, then the first field, then the "timestamp name" string. IndexOf
                // takes the first match, and an argument that matches nothing is ignored.
                for (var j = 0; j < NameOrTimestamp.Count(); j++)
                {
                    idx = -1;
                    if (DateTime.TryParse(NameOrTimestamp[j], out datatimeitem) ||
                        string.IsNullOrEmpty(AOLTime.ConditionedDataFileNameToDateTime(NameOrTimestamp[j], out datatimeitem)))
                    {
                        if (tsList.Contains(datatimeitem))
                        { idx = tsList.IndexOf(datatimeitem); goto foundindex; }
                    }

                    if (nameList.Contains(NameOrTimestamp[j]))
                    { idx = nameList.IndexOf(NameOrTimestamp[j]); }
                    else if (dataNameList.Contains(NameOrTimestamp[j]))
                    { idx = dataNameList.IndexOf(NameOrTimestamp[j]); }
                    else if (tsListtodisplay.Contains(NameOrTimestamp[j]))
                    { idx = tsListtodisplay.IndexOf(NameOrTimestamp[j]); }

                    foundindex:
                    if (idx >= 0)
                    {
                        nameListtobeRemoved.Add(nameList.ElementAt(idx));
                        dataNameListtobeRemoved.Add(dataNameList.ElementAt(idx));
                        tsListtobeRemoved.Add(tsList.ElementAt(idx));
                        tstodelete.Add(tsListtodisplay.ElementAt(idx));
                        // The invariant-culture text of the timestamp is the value matched against
                        // lines in the tag-name files.
                        tsStringtobedeleted.Add(tsList.ElementAt(idx).ToString(CultureInfo.InvariantCulture));
                    }
                }

                sFilename = Path.Combine(sDCRpath, "ConditionedByTagNames");
                // The return value of DeleteMultiContent is not checked for these per-tag files.
                foreach (var file in Directory.EnumerateFiles(Path.Combine(sDCRpath, "ConditionedByTagNames"), "*.txt"))
                {
                    FileFolderUtils.DeleteMultiContent(file, tsStringtobedeleted.ToArray());
                }

                var sTimeStampsFolder = Path.Combine(sDCRpath, "ConditionedByTimeStamps");
                foreach (var item in tstodelete)
                {
                    // The file deleted is <timestamp name>.txt in ConditionedByTimeStamps.
                    sFilename = Path.Combine(sTimeStampsFolder, item) + ".txt";
                    if (File.Exists(sFilename))
                    {
                        File.Delete(sFilename);
                    }
                    else
                    {
                        sReturn = string.Format(Resources.FileDoesNotExist, sFilename);
                    }
                }

                sDCRpath = Path.Combine(ProjectPath, "ConditionedData", sDCRName);
                sFilename = Path.Combine(sDCRpath, "ConditionedDataSetList.txt");
                // Removes the lines of the list file that match the selected first-field values;
                // this result becomes the return value unless the database step below replaces it.
                sReturn = FileFolderUtils.DeleteMultiContent(sFilename, dataNameListtobeRemoved.ToArray());

                sDCRpath = Path.Combine(ProjectPath, "ConditionedData", sDCRName);
                filepath = Path.Combine(sDCRpath, AOLUtils.FileNames.DistanceDataFileName);
                // The distance data database files are deleted whenever the file exists, even when
                // no argument matched.
                if (File.Exists(filepath))
                {
                    sReturn = FileFolderUtils.DeleteSQLDBFiles(filepath);
                }
            }
            catch (Exception ex)
            {
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

        Proc_Exit:
            if (sReturn.Length > 0)
            {
                sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                          MethodBase.GetCurrentMethod();
            }

            return sReturn;
        }

        /// <summary>
        /// Goes through every run folder and works out which datasets to keep. A dataset is kept if
        /// its data name or first field appears in ResultSets, or, depending on the flags, if its
        /// flag column is "Y". A run with nothing to keep is deleted, both its folder and its
        /// DCRuns row. Otherwise the run's tag files, timestamp files and dataset list are cut down
        /// to the kept datasets.
        /// </summary>
        public static string CleanupDatasets(bool bIncludingSSAndGoodPerHour = false, bool bIncludingSSAndGoodPerDay = false)
        {
            var sReturn = "";
            var sDCRName = "";
            string strData;
            var onSvrDataNameList = new List<string>(); 
            var nameList = new List<string>();
            var dataNameList = new List<string>();
            var tsonlyList = new List<string>();
            var tsList = new List<DateTime>();
            DataTable dt = null;
            var namelistusedtmp = new List<string>();
            var namelistused = new List<string>();
            var tsListused = new List<DateTime>();
            var tsstrListused = new List<string>();
            var tsListusedtmp = new List<string>();
            var cmds = "";
            DateTime datatimeitem;
            var datasettime = string.Empty;

            try
            {
                foreach (var subDir in Directory.EnumerateDirectories(Path.Combine(ProjectPath,
                    "ConditionedData")))
                {
                    // The per-run "kept" lists are cleared for each folder, so each run is decided
                    // only by its own rows.
                    namelistusedtmp.Clear(); namelistused.Clear(); tsstrListused.Clear(); tsListused.Clear(); tsListusedtmp.Clear();

                    cmds = "SELECT DISTINCT [ConditionedDatasetName] FROM ResultSets";
                    // The lock makes use of the configuration database connection one thread at a
                    // time.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sReturn = SQLDBUtils.GetCliRS(GetCfgDBCn(), cmds, out dt);
                    }
                    if (sReturn.Length > 0) { goto Proc_Exit; }
                    // A null table is reported with the query text as the message.
                    if (dt == null) { sReturn = cmds; goto Proc_Exit; }

                    for (int idx = 0; idx < dt.Rows.Count; idx++)
                    { onSvrDataNameList.Add(dt.Rows[idx][0].ToString()); }

                    // The run name is the folder name; GetFileNameWithoutExtension also drops
                    // anything after the last dot.
                    sDCRName = Path.GetFileNameWithoutExtension(subDir);
                    sReturn = GetConditiondDatasetList(sDCRName, out strData);
                    if (sReturn != "")
                    {
                        goto Proc_Exit;
                    }

                    if (string.IsNullOrEmpty(strData))
                    {
                        continue;
                    }

                    var tempArray = strData.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                    if (tempArray == null || tempArray.Length == 0)
                    {
                        continue;
                    }
                    for (var i = 2; i < tempArray.Length; i++)
                    {
                        var items = tempArray[i].Split(AOLConstants.CharArraySemicolon);
                        // Only rows with at least 9 fields are considered. A normal prefixed row
                        // has 10 fields.
                        if (items.Count() >= 9)
                        {
                            AOLTime.ConditionedDataFileNameToDateTime(items[2], out datatimeitem);
                            if (sReturn.Length <= 0)
                            {
                                nameList.Add(items[0]);
                                dataNameList.Add(items[1]);
                                tsonlyList.Add(items[2]);
                                tsList.Add(datatimeitem);
                                // DateTime.ToString with a provider uses the general "G" pattern
                                // of this new, culture-independent DateTimeFormatInfo. That is the
                                // same form as the invariant-culture strings used by
                                // DeleteDatasetByNameOrTimestamp.
                                datasettime = datatimeitem.ToString(
                                    new DateTimeFormatInfo
                                    {
                                        FullDateTimePattern = "MMM-dd-yyyy HH:mm:ss"
                                    });
                                // A dataset used by a result set is always kept, whatever the
                                // flags say.
                                if (onSvrDataNameList.Contains(items[1]) || onSvrDataNameList.Contains(items[0]))
                                {
                                    namelistused.Add(items[1]);
                                    namelistusedtmp.Add(items[0]);
                                    tsListused.Add(datatimeitem);
                                    tsListusedtmp.Add(items[2] + " " + items[0]);
                                    tsstrListused.Add(datasettime);
                                }
                                else
                                {
                                    // Keep rule for datasets with no result set. If
                                    // bIncludingSSAndGoodPerDay is true, none is kept. Otherwise,
                                    // if bIncludingSSAndGoodPerHour is true, field 6 decides; if
                                    // both flags are false, field 5 decides. The check ignores
                                    // case, so with both flags false a row whose field 5 is "y" is
                                    // kept.
                                    if (!bIncludingSSAndGoodPerDay)
                                    {
                                        if (bIncludingSSAndGoodPerHour)
                                        {
                                            if (items[6].Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                namelistused.Add(items[1]);
                                                namelistusedtmp.Add(items[0]);
                                                tsListused.Add(datatimeitem);
                                                tsListusedtmp.Add(items[2] + " " + items[0]);
                                                tsstrListused.Add(datasettime);
                                            }
                                        }
                                        else
                                        {
                                            if (items[5].Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                namelistused.Add(items[1]);
                                                namelistusedtmp.Add(items[0]);
                                                tsListused.Add(datatimeitem);
                                                tsListusedtmp.Add(items[2] + " " + items[0]);
                                                tsstrListused.Add(datasettime);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // No dataset kept: the whole run folder is deleted first, then the DCRuns row
                    // is deleted with a "DCRun_Deleted" timestamp, then the configuration change
                    // timestamp is updated. Each step stops the method if it fails.
                    if (namelistused.Count() == 0)
                    {
                        var iTypes = new short[1];
                        var strCmd = new string[1];
                        iTypes[0] = AOLSystemHelper.GetCfgTimeStampIndex("DCRun_Deleted");
                        sReturn = FileFolderUtils.DeleteAFolder(subDir);
                        if (sReturn != "")
                        {
                            goto Proc_Exit;
                        }

                        // Single quotes are doubled for the SQL literal, so a run named Run'A
                        // becomes 'Run''A'.
                        strCmd[0] = "DELETE FROM DCRuns WHERE Name = '" +
                                  sDCRName.ToString().Replace("'", "''") + "'";
                        sReturn = ExecuteCmdsWithTS(m_PwOnServer, ref strCmd, ref iTypes);
                        if (sReturn != "")
                        {
                            goto Proc_Exit;
                        }

                        sReturn = SetConfigDBChangeTimeStamp();
                        if (sReturn != "")
                        {
                            goto Proc_Exit;
                        }
                        continue;
                    }

                    foreach (var file in Directory.EnumerateFiles(Path.Combine(subDir, "ConditionedByTagNames"),
                        "*.txt"))
                    {
                        // Each per-tag file keeps only the content that matches the timestamp
                        // strings of the kept datasets.
                        sReturn = FileFolderUtils.KeepMultiContentAndDeleteTheRest(file, 5, true,
                            tsstrListused.ToArray());
                        if (sReturn != "")
                        {
                            goto Proc_Exit;
                        }
                    }

                    foreach (var file in Directory.EnumerateFiles(Path.Combine(subDir, "ConditionedByTimeStamps"), "*.txt"))
                    {
                        if (File.Exists(file))
                        {
                            // A timestamp file survives only if its name equals the "timestamp
                            // name" string of a kept dataset.
                            if (!tsListusedtmp.Contains(Path.GetFileNameWithoutExtension(file)))
                            {
                                File.Delete(file);
                            }
                        }
                        else
                        {
                            // A listed file that no longer exists is recorded as an error, but the
                            // loop goes on.
                            sReturn = string.Format(Resources.FileDoesNotExist, file);
                        }
                    }

                    // The dataset list keeps only the lines for the kept first-field values; a
                    // failure here stops the whole cleanup.
                    sReturn = FileFolderUtils.KeepMultiContentAndDeleteTheRest(
                       Path.Combine(subDir, "ConditionedDataSetList.txt"), 3, false, namelistused.ToArray());
                    if (sReturn != "")
                    {
                        goto Proc_Exit;
                    }

                }
            }
            catch (Exception ex)
            {
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

        Proc_Exit:
            if (sReturn.Length > 0)
            {
                sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                          MethodBase.GetCurrentMethod();
            }

            return sReturn;
        }

        /// <summary>
        /// Uses the same keep rule as CleanupDatasets but deletes nothing. It returns the names of
        /// runs in which no dataset would be kept. Runs whose dataset list is empty are skipped and
        /// not reported. If an error stops the method, the list holds the runs found up to that
        /// point.
        /// </summary>
        public static string GetCloseUnUsedDCRunsNamelist(out List<string> sDCRunNameslist, bool bIncludingSSAndGoodPerHour = false, bool bIncludingSSAndGoodPerDay = false)
        {
            sDCRunNameslist = null;
            var sReturn = "";
            var sDCRName = "";
            string strData;
            var onSvrDataNameList = new List<string>();
            DataTable dt = null;
            var namelistusedtmp = new List<string>();
            var sAvailableData = "";
            try
            {
                // The list is created inside the try, so it exists before any folder is read.
                sDCRunNameslist = new List<string>();
                foreach (var subDir in Directory.EnumerateDirectories(Path.Combine(ProjectPath,
                    "ConditionedData")))
                {
                    namelistusedtmp.Clear();

                    sAvailableData = "SELECT DISTINCT [ConditionedDatasetName] FROM ResultSets";
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sReturn = SQLDBUtils.GetCliRS(GetCfgDBCn(), sAvailableData, out dt);
                    }
                    if (sReturn.Length > 0)
                    { goto Proc_Exit; }
                    if (dt == null)
                    { sReturn = sAvailableData; goto Proc_Exit; }

                    for (int idx = 0; idx < dt.Rows.Count; idx++)
                    {
                        onSvrDataNameList.Add(dt.Rows[idx][0].ToString());
                    }

                    sDCRName = Path.GetFileNameWithoutExtension(subDir);

                    // Any failure to read one run's dataset list stops the whole search, not just
                    // that run.
                    sReturn = GetConditiondDatasetList(sDCRName, out strData);
                    if (sReturn != "")
                    {
                        goto Proc_Exit;
                    }

                    if (string.IsNullOrEmpty(strData))
                    {
                        continue;
                    }

                    var tempArray = strData.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                    if (tempArray == null || tempArray.Length == 0)
                    {
                        continue;
                    }
                    for (var i = 2; i < tempArray.Length; i++)
                    {
                        DateTime tsvalue;
                        var items = tempArray[i].Split(AOLConstants.CharArraySemicolon);
                        if (items.Count() >= 9)
                        {
                            AOLTime.ConditionedDataFileNameToDateTime(items[2], out tsvalue);
                            if (sReturn.Length <= 0)
                            {
                                if (onSvrDataNameList.Contains(items[1]) || onSvrDataNameList.Contains(items[0]))
                                {
                                    namelistusedtmp.Add(items[1]);
                                }
                                else
                                {
                                    if (!bIncludingSSAndGoodPerDay)
                                    {
                                        if (bIncludingSSAndGoodPerHour)
                                        {
                                            if (items[6].Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                namelistusedtmp.Add(items[1]);
                                            }
                                        }
                                        else
                                        {
                                            if (items[5].Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                namelistusedtmp.Add(items[1]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Also true when every row has fewer than 9 fields, because such rows never
                    // count as kept.
                    if (namelistusedtmp.Count() == 0)
                        sDCRunNameslist.Add(sDCRName);
                }
            }
            catch (Exception ex)
            {
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

        Proc_Exit:
            if (sReturn.Length > 0)
            {
                sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                          MethodBase.GetCurrentMethod();
            }

            return sReturn;
        }


        /// <summary>
        /// Loads the configuration for a data-conditioning run in the order setup, sections, tags,
        /// and stops at the first step that returns an error. dicTIDDirectlyIncluded is only passed
        /// on to LoadTagsForDCRun.
        /// </summary>
        private string LoadCfgForDCRun(Dictionary<int, bool> dicTIDDirectlyIncluded)
        {
            var sReturn = "";

            try
            {
                sReturn = LoadSetupForDCRun();
                if (sReturn != "")
                {
                    goto Proc_Exit;
                }

                sReturn = LoadSectionsForDCRun();
                if (sReturn != "")
                {
                    goto Proc_Exit;
                }

                sReturn = LoadTagsForDCRun(dicTIDDirectlyIncluded);
                if (sReturn != "")
                {
                    goto Proc_Exit;
                }
            }
            catch (Exception ex)
            {
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

        Proc_Exit:
            if (sReturn.Length > 0)
            {
                sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                          MethodBase.GetCurrentMethod();
            }

            return sReturn;
        }

        /// <summary>
        /// Copies four steady-state limits from the project setup into the m_SS fields as short
        /// values. A failed value conversion is caught and reported. There is no early exit, so the
        /// method always falls through to the error suffix.
        /// </summary>
        private string LoadSetupForDCRun()
        {
            var sReturn = "";

            try
            {
                var theSetup = TheProjInfo.theSetupGroup.theSetup;
                m_SSMaxBadValues = theSetup.SSMaxBadValues.GetShortValue();
                m_SSMaxBadTags = theSetup.SSMaxBadTags.GetShortValue();
                m_SSDevStatFlag = theSetup.SSDevStatFlag.GetShortValue();
                m_SSFlatLineCount = theSetup.SSFlatLineCount.GetShortValue();
            }
            catch (Exception ex)
            {
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (sReturn.Length > 0)
            {
                sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                          MethodBase.GetCurrentMethod();
            }

            return sReturn;
        }

        /// <summary>
        /// Rebuilds m_dicIDSection and m_lstSectionID from the project's sections, using the
        /// section ID as text for the key. The list records the keys in the order the dictionary is
        /// enumerated.
        /// </summary>
        private string LoadSectionsForDCRun()
        {
            var sReturn = "";

            try
            {
                // Both collections are cleared first, so calling the method again does not add
                // duplicates.
                m_dicIDSection.Clear();
                m_lstSectionID.Clear();
                SecInSsd theSecInSsd;
                string keyString;
                foreach (var aSections in TheProjInfo.theSectionsGroup.dicSections.Values)
                {
                    theSecInSsd = new SecInSsd();
                    theSecInSsd.Name = aSections.Name.GetStringValue();
                    theSecInSsd.ID = aSections.ID;
                    keyString = theSecInSsd.ID.ToString();
                    theSecInSsd.Description = aSections.Description.GetStringValue();
                    theSecInSsd.SwitchTag = aSections.SwitchTag.GetIntValue();
                    theSecInSsd.RampSSD = aSections.RampSSD.GetIntValue();
                    theSecInSsd.SSMaxBadTags = aSections.SSMaxBadTags.GetIntValue();

                    // Two sections with the same ID make Add throw. The catch reports it, and the
                    // collections are left holding only the sections before that one.
                    m_dicIDSection.Add(keyString, theSecInSsd);
                    m_lstSectionID.Add(keyString);
                }
            }
            catch (Exception ex)
            {
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (sReturn.Length > 0)
            {
                sReturn = sReturn + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." +
                          MethodBase.GetCurrentMethod();
            }

            return sReturn;
        }
    }
}

/*
 * Static helpers for the configuration side of the application. They read a variable file through
 * a COM reader into per-variable bound, value and step arrays, and count variables in a
 * variable-list database. They also resolve file paths, select conditioned datasets inside a time
 * window, read and write result files, clear the change log and generate unused snapshot names.
 * Dataset selection runs from GetAvailableDatasets to GetAvailableDatasetsFromOneDCRun, which
 * calls the two index-search helpers and AddToAvailableList; all of them share the caller's three
 * output lists and a cache of bad file indexes. Most methods return an empty string on success,
 * and on failure return a message with the routine name appended.
 */
using AOLLocalization;
using AOLServiceDLL;
using AOLUtils;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using Microsoft.VisualBasic;
using System.Text.RegularExpressions;
using RTERTOCOMLib;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        /// <summary>
        /// Reads one record per variable from the file through xObj and copies the selected fields
        /// into the caller's arrays, so the arrays must already exist. Variable k of the file lands
        /// at index k-1. Returns an empty string on success; on failure it returns "XFileRdAll: EI
        /// = n.  message", where n is the last progress marker reached.
        /// </summary>
        public static string XFileRdAll(ref XFileReader xObj, long nVars, bool bGetName, string sFName,
            ref long[] RteVMask, ref double[] LWB, ref double[] dVal, ref double[] UPB, ref double[] STP, ref int[] Spec, ref string[] XName)
        {
            string functionReturnValue = null;
            string sErrMsg = null;
            functionReturnValue = "";

            // Progress marker. Each stage sets it before and after its calls, so the error message
            // names the stage that failed; for example, an open that reports a nonzero status
            // produces "EI = 4", while an exception thrown inside the open call produces "EI = 3".
            short iActiveFileNameIndex = 0;
            long nVarFrom = 0L;
            long nVarTo = 0L;
            long i = 0L;
            long ic = 0L;
            long xfileio = 0L;
            long nVarsRead = 0L;
            long iEnd = 0L;
            string sName = "";
            // Per-record buffers handed to ReadXFile and replaced by whatever it returns. Only
            // slots 2, 3, 4, 7 and 8 are read below.
            long[] MaskVar = new long[14];
            double[] DValArr = new double[14];
            int I = 0;

            // These are typed as object because the reader takes its arrays by ref as object. Each
            // call boxes the typed array in and casts the returned object back with "as".
            object arrChgdFlg = null;
            object arrMask = null;
            bool bIOC = false;

            // Passed to the reader as the changed-flag array; the 25 slots start at zero.
            long[] arrLimBits = new long[25];
            try
            {
                ArrayUtils.InitLongArray(arrLimBits, 0L);
                ic = 0L;
                bIOC = false;
                iActiveFileNameIndex = 1;
                // getioc returns a channel id in ic and a status in xfileio. A nonzero status
                // aborts before any open, and the exit path still calls freioc on ic.
                xObj.getioc(ref ic, ref xfileio);
                iActiveFileNameIndex = 2;
                if (xfileio != 0L)
                {
                    sErrMsg = AOLLocalization.Properties.Resources.FailedToGetAValidFileHandle;
                    goto ExitRoutine;
                }

                iActiveFileNameIndex = 3;
                // The arrays are assigned to the object variables before the call and cast back
                // afterwards, so the caller's RteVMask ends up holding the mask as the reader
                // returned it.
                arrChgdFlg = arrLimBits;
                arrMask = RteVMask;
                xObj.OpenReadXFile(ic,
                    sFName, ref arrChgdFlg, ref arrMask, ref nVarFrom,
                    ref nVarTo, ref xfileio);
                arrLimBits = arrChgdFlg as long[];
                RteVMask = arrMask as long[];
                iActiveFileNameIndex = 4;
                if (xfileio != 0L)
                {
                    sErrMsg = string.Format(AOLLocalization.Properties.Resources.ErrorOpeningXFile, sFName);
                    goto ExitRoutine;
                }

                // Marks the file as open so ExitRoutine closes it only in that case. It is set
                // before the range check, so a range mismatch still closes the file.
                bIOC = true;
                iActiveFileNameIndex = 5;
                // The file must cover exactly variables 1..nVars. With nVars = 3, a file reporting
                // 1..3 passes, while one reporting 1..4 or 2..3 fails here before any record is
                // read.
                if (nVarFrom != 1L || nVarTo != nVars)
                {
                    sErrMsg = string.Format(AOLLocalization.Properties.Resources.BadInputFileVariableRangeFrom, Convert.ToString(nVarFrom), Convert.ToString(nVarTo), sFName);
                    goto ExitRoutine;
                }

                I = 0;

                for (i = nVarFrom; i <= nVarTo; i++)
                {
                    iActiveFileNameIndex = 12;
                    arrChgdFlg = arrLimBits;
                    arrMask = RteVMask;
                    object arrM = MaskVar;
                    object arrD = DValArr;
                    // iEnd is reseeded with nVarTo before every call and must come back zero. A
                    // nonzero iEnd, like a nonzero status, ends the read with the error that
                    // quotes nVarTo.
                    iEnd = nVarTo;
                    // Each call reads one record, and the loop makes exactly nVarTo calls, one per
                    // variable.
                    xObj.ReadXFile(ic,
                        ref arrChgdFlg, ref arrMask, ref nVarsRead, ref sName, ref arrM, ref arrD, ref iEnd, ref xfileio);
                    arrLimBits = arrChgdFlg as long[];
                    RteVMask = arrMask as long[];
                    MaskVar = arrM as long[];
                    DValArr = arrD as double[];
                    iActiveFileNameIndex = 14;
                    if (xfileio != 0L || iEnd != 0L)
                    {
                        sErrMsg = string.Format(AOLLocalization.Properties.Resources.ErrorReadingXFileIEnd, Convert.ToString(nVarTo));
                        goto ExitRoutine;
                    }

                    iActiveFileNameIndex = 15;
                    // XName is written only when bGetName is true, so callers that do not want
                    // names can skip that array.
                    if (bGetName)
                    {
                        XName[I] = sName;
                    }
                    iActiveFileNameIndex = 16;
                    // Each field is copied only when its RteVMask slot is nonzero, and an entry
                    // that is not selected keeps the caller's value. The mask tested is the one
                    // the reader returned, not necessarily the one that was passed in.
                    if (RteVMask[7] != 0L)// Special
                    {
                        Spec[I] = (int)MaskVar[7];
                    }
                    iActiveFileNameIndex = 17;
                    if (RteVMask[2] != 0L) // LWB
                        LWB[I] = DValArr[2];
                    iActiveFileNameIndex = 18;
                    if (RteVMask[3] != 0L) // Value
                        dVal[I] = DValArr[3];
                    iActiveFileNameIndex = 19;
                    if (RteVMask[4] != 0L)// UPB
                        UPB[I] = DValArr[4];

                    iActiveFileNameIndex = 20;
                    if (RteVMask[8] != 0L) // StP
                        STP[I] = DValArr[8];
                    iActiveFileNameIndex = 21;
                    I++;
                    iActiveFileNameIndex = 22;
                }
            }
            catch (Exception excep)
            {
                // The exception text and stack replace any earlier message, and the progress
                // marker still shows which stage threw.
                sErrMsg = excep.Message + "\r\n" + excep.StackTrace;
            }
            // Reached on success, on every goto and after an exception. The cleanup below
            // therefore always runs.
            ExitRoutine:
            if (!string.IsNullOrEmpty(sErrMsg))
            {
                functionReturnValue = "XFileRdAll: EI = " + Convert.ToString(iActiveFileNameIndex) + ".  " + sErrMsg;
            }

            // close_xfile runs only when OpenReadXFile succeeded.
            if (bIOC)
            {
                xObj.close_xfile(ic, ref xfileio);
            }

            // The channel is released on every path, including when getioc itself reported a
            // failure.
            xObj.freioc(ic);
            return functionReturnValue;
        }

        /// <summary>
        /// Counts the variables in the variable-list database that belongs to the model, after
        /// checking that the model type and solve mode allow the operation. nVars is reset to 0
        /// first, so any early failure leaves it at 0.
        /// </summary>
        public static string GetNVarFromVarDB(string sModelName, short iSolType, bool bRunModelInRTOMode,
            string sOnDir, string sHEOTopSubflowsheet, ref int nVars)
        {
            string functionReturnValue = "";
            string sCfgFName = null, sVarListJetDBNameWithFileExt = null;
            short isHYSYSModel;
            bool bDBLocked = false;
            SqlConnection cn = null;
            string sCmd = null;
            try
            {
                nVars = 0;
                isHYSYSModel = TypeUtils.GetModelType(sModelName);

                // Model types eFlow, eAspenPlus and eFlowSheetType require iSolType to be
                // eTypePerformance. eFlowDynamic and eHybrid require bRunModelInRTOMode. Every
                // other type is rejected with its own message.
                if (isHYSYSModel == (short)ModelTypeEnum.eFlow || isHYSYSModel == (short)ModelTypeEnum.eAspenPlus || isHYSYSModel == (short)ModelTypeEnum.eFlowSheetType)
                {
                    if (iSolType != (short)SolveTypeEnum.eTypePerformance)
                    {
                        functionReturnValue = AOLLocalization.Properties.Resources.OnlyEOModelIsAllowedForThisOperation;
                        goto ExitRoutine;
                    }
                }
                else if (isHYSYSModel == (short)ModelTypeEnum.eFlowDynamic || isHYSYSModel == (short)ModelTypeEnum.eHybrid)
                {
                    if (!bRunModelInRTOMode)
                    {
                        functionReturnValue = string.Format(AOLLocalization.Properties.Resources.ThisOperationIsAllowedOnlyForHYSYSModelRunsInRTOMode);
                        goto ExitRoutine;
                    }
                }
                else
                {
                    functionReturnValue = string.Format(AOLLocalization.Properties.Resources.ThisOperationIsAllowedOnlyForHYSYSModelRunsInRTOModeOrAnAspenPlusEOModel);
                    goto ExitRoutine;
                }

                // Only the configuration file name is kept from the helper's outputs. It is joined
                // to sOnDir, so the database is looked for in that folder.
                functionReturnValue = FileFolderUtils.GetVarListDBName(isHYSYSModel, iSolType, sModelName, out string _, out sCfgFName, out _);

                if (functionReturnValue != "")
                    goto ExitRoutine;

                sVarListJetDBNameWithFileExt = Path.Combine(sOnDir, sCfgFName);

                if (!File.Exists(sVarListJetDBNameWithFileExt))
                {
                    functionReturnValue = string.Format(AOLLocalization.Properties.Resources.DoesNotExist, sVarListJetDBNameWithFileExt);
                    goto ExitRoutine;
                }

                // The connection may take a lock on the database file. bDBLocked tells the exit
                // path whether UnlockVarListDB must run.
                functionReturnValue = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, sVarListJetDBNameWithFileExt, out bDBLocked, out cn);

                if (functionReturnValue != "")
                    goto ExitRoutine;

                // The first group of model types counts every row with NodeType 0. The other
                // allowed group also restricts the count to LongName values that start with the
                // subflowsheet prefix.
                if (isHYSYSModel == (short)ModelTypeEnum.eFlow || isHYSYSModel == (short)ModelTypeEnum.eAspenPlus || isHYSYSModel == (short)ModelTypeEnum.eFlowSheetType)
                {
                    sCmd = "SELECT COUNT(*) As MyCount FROM VarList WHERE NodeType = 0";
                }
                else
                {
                    // It is HYSYS. Need to get the HEO prefix
                    string sHEOPrefix = HYSYSModelUtils.GetHEOPrefixByHEOSubflowsheetNameWOEndingDoubleQuote(sHEOTopSubflowsheet);
                    // The prefix is extended with DoubleQuoteReplacement, and single quotes are
                    // doubled so the value stays inside the SQL string literal of the LIKE clause.
                    sHEOPrefix = sHEOPrefix + AOLConstants.DoubleQuoteReplacement;
                    sCmd = "SELECT COUNT(*) As MyCount FROM VarList WHERE NodeType = 0" + " AND LongName LIKE '" + sHEOPrefix.Replace("'", "''") + "%'";
                }

                // GetRsCountFromVarDBB stores the row count in nVars.
                functionReturnValue = ConfigUtils.GetRsCountFromVarDBB(ref cn, sCmd, ref nVars);

                if (!string.IsNullOrEmpty(functionReturnValue))
                    goto ExitRoutine;

            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }
            // Cleanup runs on every path. The connection is always closed, and the database is
            // unlocked only if a lock was taken and the path was resolved.
            ExitRoutine:
            // Close database connection

            SQLDBUtils.CloseDBConnection(ref cn, true);

            if (bDBLocked && !string.IsNullOrEmpty(sVarListJetDBNameWithFileExt))
            {
                VarListDBUtils.UnlockVarListDB(sVarListJetDBNameWithFileExt);
            }

            if (functionReturnValue != "")
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Resolves fName against sPath and checks that the file exists. fName2 is set before the
        /// existence check, so the caller receives the resolved path even when the "not found"
        /// message is returned.
        /// </summary>
        public static string CheckFileName(string fName, string sPath, ref string fName2)
        {
            string functionReturnValue = "";
            try
            {
                // IndexOf returns -1 when there is no separator and 0 for a leading one; both
                // cases go through Path.Combine. For example, "a.txt" becomes sPath joined with
                // "a.txt", while "sub\a.txt" is used unchanged. A leading-separator name is
                // rooted, so Path.Combine returns it as given.
                if (fName.IndexOf(Path.DirectorySeparatorChar) <= 0)
                {
                    fName2 = Path.Combine(sPath, fName);
                }
                else
                {
                    fName2 = fName;
                }

                if (!File.Exists(fName2))
                {
                    functionReturnValue = string.Format(AOLLocalization.Properties.Resources.NotFound, fName2);
                    goto ExitRoutine;
                }
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }

            ExitRoutine:
            if (!string.IsNullOrEmpty(functionReturnValue))
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine= " + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Collects matching datasets from every listed data-conditioning run into three parallel
        /// output lists. The lists are created here and then filled in run order by
        /// GetAvailableDatasetsFromOneDCRun.
        /// </summary>
        public static string GetAvailableDatasets(List<string> lstDCRun, string sDatasetNameFilter, DateTime dtStartTime, DateTime dtEndTime, List<string> lstExistingDatasetU,
            out List<string> lstAvailableDataset, out List<string> lstTimestamp, out List<string> lstDCRunName, bool bAtSteadyState, bool bHasGoodQualityToRun, bool bPerHour, bool bPerDay)
        {
            string sErrMsg = "";
            lstAvailableDataset = new List<string>();
            lstTimestamp = new List<string>();
            lstDCRunName = new List<string>();
            try
            {
                // An empty run list is an error, not an empty result.
                if (lstDCRun.Count == 0)
                {
                    sErrMsg = AOLLocalization.Properties.Resources.ThereIsNoConditionedDataset;
                    goto ExitRoutine;
                }

                // The filter is formatted once. The formatted text is used as a file-name
                // wildcard, and the regex built from it is used to test dataset names.
                string sFormattedFilter = StringUtils.GetFormattedFilter(sDatasetNameFilter);
                sErrMsg = StringUtils.FilterToPattern(sFormattedFilter, out string sFilterPattern);

                if (sErrMsg != "")
                    goto ExitRoutine;

                string sDCRunBeginFileName;
                // The lists accumulate across runs. The first run that fails stops the loop, and
                // entries already added remain in the lists.
                foreach (string sDCRunName in lstDCRun)
                {
                    // Each run's files are looked up under
                    // ProjectPath\ConditionedData\<run>\ConditionedByTimeStamps.
                    sDCRunBeginFileName = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRunName, "ConditionedByTimeStamps");
                    sErrMsg = GetAvailableDatasetsFromOneDCRun(
                        sDCRunName, sDCRunBeginFileName, sFormattedFilter, sFilterPattern, dtStartTime, dtEndTime, lstExistingDatasetU,
                        ref lstAvailableDataset, ref lstTimestamp, ref lstDCRunName, bAtSteadyState, bHasGoodQualityToRun, bPerHour, bPerDay);

                    if (sErrMsg != "")
                        goto ExitRoutine;
                }
            }
            catch (Exception excep)
            {
                sErrMsg = excep.Message + "\r\n" + excep.StackTrace;
            }
            ExitRoutine:
            if (sErrMsg.Length > 0)
            {
                sErrMsg = sErrMsg + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErrMsg;
        }

        /// <summary>
        /// Adds datasets from one run whose files fall inside [dtStartTime, dtEndTime], inclusive
        /// at both ends. The run's summary supplies per-dataset flags, and a binary search over the
        /// time-sorted file list finds the first and last file to add.
        /// </summary>
        private static string GetAvailableDatasetsFromOneDCRun(string sDCRunName, string sDCRunFolderPathName, string sDatesetNameFilter, string sDatasetNamePattern, DateTime dtStartTime, DateTime dtEndTime, List<string> lstExistingDatasetU,
            ref List<string> lstAvailableDataset, ref List<string> lstTimestamp, ref List<string> lstDCRunName, bool steadystate, bool goodToRun, bool perHour, bool perDay)
        {
            string functionReturnValue = "";
            string sSummaryContent = "";
            string sErrMsg = "";
            Dictionary<string, bool[]> dicAppendixProperty = new Dictionary<string, bool[]>();

            try
            {
                // An empty summary ends the method with success and nothing added.
                functionReturnValue = GetConditiondDatasetList(sDCRunName, out sSummaryContent);

                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;

                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;

                if (string.IsNullOrEmpty(sSummaryContent))
                    goto ExitRoutine;

                // Empty lines are dropped by the split, so the record numbering below counts only
                // non-empty lines.
                string[] sSummaryAllLines = sSummaryContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);

                if (sSummaryAllLines == null || sSummaryAllLines.Length == 0)
                    goto ExitRoutine;

                // Records start at the third non-empty line; the first two are not read as
                // records.
                for (int i = 2; i < sSummaryAllLines.Length; i++)
                {
                    // Field 0 is the dataset name and field 2 its start stamp. Fields 3 to 6 are
                    // Y/N flags for steady state, good quality to run, per hour and per day, and
                    // "y" counts as "Y".
                    string[] sRecordFields = sSummaryAllLines[i].Split(AOLConstants.CharArraySemicolon, StringSplitOptions.None);

                    if (sRecordFields == null || sRecordFields.Length == 0)
                        continue;

                    string sDSNameField = sRecordFields[0];
                    string sHasDSValueField = sRecordFields[1];
                    string sStartTimeStampField = sRecordFields[2]; // "2014_07_07_12_47"
                    bool bSteadyStateField = (Convert.ToString(sRecordFields[3])).Equals("Y", StringComparison.InvariantCultureIgnoreCase) ? true : false;
                    bool bGoodQualityToRunField = (Convert.ToString(sRecordFields[4])).Equals("Y", StringComparison.InvariantCultureIgnoreCase) ? true : false;
                    bool bPerHourField = (Convert.ToString(sRecordFields[5])).Equals("Y", StringComparison.InvariantCultureIgnoreCase) ? true : false;
                    bool bPerDayField = (Convert.ToString(sRecordFields[6])).Equals("Y", StringComparison.InvariantCultureIgnoreCase) ? true : false;

                    // A record whose stamp field does not parse is skipped; the parsed value
                    // itself is not kept.
                    functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sStartTimeStampField, out DateTime _);
                    if (functionReturnValue.Length > 0)
                        continue;

                    // Names are keyed in upper case and the first record for a name wins. The flag
                    // order [steady, good, perHour, perDay] matches the indexes that
                    // AddToAvailableList reads.
                    if (!dicAppendixProperty.ContainsKey(sDSNameField.ToUpper()))
                    {
                        dicAppendixProperty.Add(sDSNameField.ToUpper(),
                            new bool[] { bSteadyStateField, bGoodQualityToRunField, bPerHourField, bPerDayField });
                    }
                }

                // The wildcard asks for four underscores, then a space, then the filter, then
                // ".txt".
                string sSearhPattern = "*_*_*_*_* " + sDatesetNameFilter + ".txt";

                if (!Directory.Exists(sDCRunFolderPathName))
                {
                    functionReturnValue = string.Format(AOLLocalization.Properties.Resources.FolderDoesNotExist, sDCRunFolderPathName);
                    goto ExitRoutine;
                }

                DirectoryInfo info = new DirectoryInfo(sDCRunFolderPathName);
                // The files are sorted by name, ignoring case. Names begin with a zero-padded
                // stamp, so name order is time order, and the index searches below rely on that.
                FileInfo[] arrFileInfo = info.GetFiles(sSearhPattern); Array.Sort(arrFileInfo, (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));

                if (arrFileInfo.Length == 0)
                {
                    goto ExitRoutine;
                }

                int iStartIndex = -1;
                int iEndIndex = -1;
                // Holds the indexes of files whose names fail the stamp pattern. It is passed by
                // ref to both search helpers so they skip names already known to be bad.
                Dictionary<int, int> dicBadIndex = new Dictionary<int, int>(); // Will be small to improve performance.
                // Matches a 16-character stamp of the form 20yy_mm_dd_hh_mm followed by a space.
                // That is why Substring(0, 16) yields the stamp and the dataset name starts at
                // character 17.
                string sFileNamePattern = @"^20\d\d_[01]\d_[0-3]\d_[0-2]\d_[0-5]\d ";

                // Get the first good one and its index
                int iFirsGoodIndex = -1;
                string sFileName;

                // Scans forward to the first name with a valid stamp, recording every bad index it
                // passes.
                for (int iIndex = 0; iIndex < arrFileInfo.Length; iIndex++)
                {
                    sFileName = arrFileInfo[iIndex].Name;

                    if (Regex.IsMatch(sFileName, sFileNamePattern))
                    {
                        iFirsGoodIndex = iIndex;
                        break;
                    }
                    else
                    {
                        dicBadIndex.Add(iIndex, iIndex);
                        continue;
                    }
                }

                // No valid name at all means success with nothing added.
                if (iFirsGoodIndex == -1)
                    goto ExitRoutine;

                // Get the last good one and its index
                int iLastGoodIndex = -1;
                // Scans backward to the last valid name. Because the forward scan stopped at a
                // valid name, this scan never revisits an index already recorded, so no key is
                // added twice.
                for (int iIndex = arrFileInfo.Length - 1; iIndex >= 0; iIndex--)
                {
                    sFileName = arrFileInfo[iIndex].Name;

                    if (Regex.IsMatch(sFileName, sFileNamePattern))
                    {
                        iLastGoodIndex = iIndex;
                        break;
                    }
                    else
                    {
                        dicBadIndex.Add(iIndex, iIndex);
                        continue;
                    }
                }

                // With one valid file, it is added only if dtStartTime <= its time <= dtEndTime.
                if (iLastGoodIndex == iFirsGoodIndex)
                {
                    // It means the only valid batch was the first one here workbook
                    sFileName = arrFileInfo[iLastGoodIndex].Name;
                    // The file name should be in the format as yyyy_mm_dd_hh_mm
                    sErrMsg = sFileName.Substring(0, 16);
                    // sErrMsg holds the 16-character stamp text here, not an error message.
                    functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sErrMsg, out DateTime firstWBFileDateTime);

                    if (functionReturnValue != "")
                    {
                        goto ExitRoutine;
                    }
                    // location 1
                    // 1. If startDateTime is earlier or equal to the only one here in the list, and endDateTime is later or equal to the the only 1
                    // 2. If startDateTime is earlier or equal to the only one here in the list, but endDateTime is earlier than the the only 1, then nothing has to be done at all.
                    // 3. if startDateTime is later than the only one here in the list, then nothing needs to be done
                    if (dtStartTime <= firstWBFileDateTime && firstWBFileDateTime <= dtEndTime)
                    {
                        functionReturnValue = AddToAvailableList(sDCRunName, sFileName, sErrMsg, sDatasetNamePattern, lstExistingDatasetU,
                            ref lstAvailableDataset, ref lstTimestamp, ref lstDCRunName, dicAppendixProperty, steadystate, goodToRun, perHour, perDay);
                    }

                    goto ExitRoutine;
                }

                // Here we are sure the last good file is newer than the first good one.
                // Here we need to check if the last one or the first one is actually not in the range.
                sFileName = arrFileInfo[iFirsGoodIndex].Name;
                sErrMsg = sFileName.Substring(0, 16);
                functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sErrMsg, out DateTime firstGoodFileDateTime);
                if (functionReturnValue != "")
                {
                    goto ExitRoutine;
                }
                // A first valid file later than dtEndTime leaves nothing in range. One exactly at
                // dtEndTime is the only file in range.
                if (firstGoodFileDateTime > dtEndTime)
                {
                    // Nothing needs to be done at all.
                    goto ExitRoutine;
                }
                else if (firstGoodFileDateTime == dtEndTime)
                {
                    // In this rare case, only the first batch is included.
                    functionReturnValue = AddToAvailableList(sDCRunName, sFileName, sErrMsg, sDatasetNamePattern, lstExistingDatasetU,
                         ref lstAvailableDataset, ref lstTimestamp, ref lstDCRunName, dicAppendixProperty, steadystate, goodToRun, perHour, perDay);
                    goto ExitRoutine;
                }
                // Here we are sure lastSSWBFileDateTime > firstGoodFileDateTime but we are not sure if the first or the last is in the range.

                // Let's figure out which one is the oldest good one.
                sFileName = arrFileInfo[iLastGoodIndex].Name;
                sErrMsg = sFileName.Substring(0, 16);
                functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sErrMsg, out DateTime lastGoodFileDateTime);
                if (functionReturnValue != "")
                {
                    goto ExitRoutine;
                }
                // A last valid file earlier than dtStartTime leaves nothing in range. One exactly
                // at dtStartTime is the only file in range.
                if (lastGoodFileDateTime < dtStartTime)
                {
                    // Nothing needs to be done at all.
                    goto ExitRoutine;
                }
                else if (lastGoodFileDateTime == dtStartTime)
                {
                    // In this rare case, only the last file is involved.
                    functionReturnValue = AddToAvailableList(sDCRunName, sFileName, sErrMsg, sDatasetNamePattern, lstExistingDatasetU,
                        ref lstAvailableDataset, ref lstTimestamp, ref lstDCRunName, dicAppendixProperty, steadystate, goodToRun, perHour, perDay);
                    goto ExitRoutine;
                }

                // let's find out the start index
                if (dtStartTime == firstGoodFileDateTime)
                {
                    iStartIndex = iFirsGoodIndex;
                }
                else if (dtStartTime < firstGoodFileDateTime)
                {
                    iStartIndex = iFirsGoodIndex;
                }
                else
                {
                    // location 1
                    functionReturnValue = LocateIndexForStartTime(arrFileInfo, dtStartTime, iFirsGoodIndex, iLastGoodIndex, sFileNamePattern, ref dicBadIndex,
                    out iStartIndex);
                    if (functionReturnValue != "")
                    {
                        goto ExitRoutine;
                    }
                }

                // Let's find out the end index
                sFileName = arrFileInfo[iStartIndex].Name;
                sErrMsg = sFileName.Substring(0, 16);
                functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sErrMsg, out DateTime startIndexFileDateTime);
                if (functionReturnValue != "")
                {
                    goto ExitRoutine;
                }
                if (startIndexFileDateTime == dtEndTime)
                {
                    iEndIndex = iStartIndex;
                }
                else if (startIndexFileDateTime > dtEndTime)
                {
                    goto ExitRoutine;
                }
                else
                {
                    // When dtEndTime is at or after the last valid file, the range ends there.
                    // Otherwise time(start) < dtEndTime < time(last), which is what
                    // LocateIndexForEndTime requires.
                    if (dtEndTime == lastGoodFileDateTime)
                    {
                        iEndIndex = iLastGoodIndex;
                    }
                    else if (dtEndTime > lastGoodFileDateTime)
                    {
                        iEndIndex = iLastGoodIndex;
                    }
                    else
                    {
                        // location 2
                        functionReturnValue = LocateIndexForEndTime(arrFileInfo, dtEndTime, iStartIndex, iLastGoodIndex, sFileNamePattern, ref dicBadIndex,
                            out iEndIndex);

                        if (functionReturnValue != "")
                        {
                            goto ExitRoutine;
                        }
                    }
                }

                // Here we can add from iStartIndex to iEndIndex
                for (int iIndex = iStartIndex; iIndex <= iEndIndex; iIndex++)
                {
                    sFileName = arrFileInfo[iIndex].Name;
                    sErrMsg = sFileName.Substring(0, 16);
                    functionReturnValue = AddToAvailableList(sDCRunName, sFileName, sErrMsg, sDatasetNamePattern, lstExistingDatasetU,
                        ref lstAvailableDataset, ref lstTimestamp, ref lstDCRunName, dicAppendixProperty, steadystate, goodToRun, perHour, perDay);
                    if (functionReturnValue != "")
                    {
                        goto ExitRoutine;
                    }
                }
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }

            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Binary search for the first index whose stamp is at or after dtStartTime. It assumes the
        /// file at iLowIn is earlier and the file at iHighIn is later than dtStartTime, and it
        /// skips names that fail sPattern.
        /// </summary>
        private static string LocateIndexForStartTime(FileInfo[] arrFileInfo, DateTime dtStartTime, int iLowIn, int iHighIn,
            string sPattern, ref Dictionary<int, int> dicBadIndex, out int iStartIndex)
        {
            string functionReturnValue = "";
            int iMid, iMidReference, iLow, iHigh;
            string sFileName;
            bool bTryMore;
            DateTime fileStartTime = System.DateTime.Now;
            iStartIndex = -1;
            try
            {
                iHigh = iHighIn;
                iLow = iLowIn;

                while (true)
                {
                    // Once the bounds are adjacent, iHigh is the first file later than
                    // dtStartTime, because the invariant keeps iLow earlier and iHigh later.
                    if (iHigh == iLow + 1)
                    {
                        iStartIndex = iHigh;
                        break;
                    }

                    // For example, iLow = 0 and iHigh = 10 give iMid = 5. Since iHigh >= iLow + 2
                    // here, iMid always lies strictly between the bounds.
                    iMid = iLow + (iHigh - iLow) / 2;
                    // location 1
                    iMidReference = iMid;

                    // Walks down from the midpoint past bad names until it finds a valid stamp or
                    // reaches iLow. Each new bad name is cached as it is found.
                    do
                    {
                        bTryMore = true;

                        if (dicBadIndex.ContainsKey(iMid))
                        {
                            bTryMore = false;
                        }
                        else
                        {
                            sFileName = arrFileInfo[iMid].Name;
                            if (!Regex.IsMatch(sFileName, sPattern))
                            {
                                dicBadIndex.Add(iMid, iMid);
                                bTryMore = false;
                            }
                            else
                            {
                                functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sFileName.Substring(0, 16), out fileStartTime);
                                if (functionReturnValue != "")
                                {
                                    goto ExitRoutine;
                                }
                            }
                        }

                        if (!bTryMore)
                            iMid--;
                    } while (!bTryMore && iMid != iLow);

                    // When nothing valid lies between iLow and the midpoint, the walk goes upward
                    // instead. Reaching iHigh means no valid file sits strictly between the
                    // bounds, so iHigh is the answer.
                    if (!bTryMore)
                    {
                        iMid = iMidReference;
                        do
                        {
                            bTryMore = true;
                            iMid++;
                            if (iMid == iHigh)
                            {
                                iStartIndex = iHigh;
                                goto ExitRoutine;
                            }
                            if (dicBadIndex.ContainsKey(iMid))
                            {
                                bTryMore = false;
                                continue;
                            }

                            sFileName = arrFileInfo[iMid].Name;
                            if (!Regex.IsMatch(sFileName, sPattern))
                            {
                                dicBadIndex.Add(iMid, iMid);
                                bTryMore = false;
                                continue;
                            }

                            functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sFileName.Substring(0, 16), out fileStartTime);
                            if (functionReturnValue != "")
                            {
                                goto ExitRoutine;
                            }
                        } while (!bTryMore);
                    }

                    // An exact match ends the search. A later stamp becomes the new iHigh and an
                    // earlier one the new iLow. For example, with bounds 0..10, a later file at 5
                    // gives 0..5, an earlier file at 2 gives 2..5, and the search continues until
                    // the bounds are adjacent.
                    if (fileStartTime == dtStartTime)
                    {
                        iStartIndex = iMid;
                        break;
                    }
                    else if (fileStartTime > dtStartTime)
                    {
                        iHigh = iMid;
                    }
                    else
                    {
                        iLow = iMid;
                    }
                }
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }

            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Mirror of LocateIndexForStartTime that finds the last index whose stamp is at or before
        /// dtEndTime. It assumes the file at iLowIn is earlier and the file at iHighIn is later
        /// than dtEndTime.
        /// </summary>
        private static string LocateIndexForEndTime(System.IO.FileInfo[] arrFileInfo, System.DateTime dtEndTime,
            int iLowIn, int iHighIn, string sPattern, ref Dictionary<int, int> dicBadIndex, out int iEndIndex)
        {
            string functionReturnValue = "";
            int iMid, iMidReference, iLow, iHigh;
            string sFileName;
            bool bTryMore;
            DateTime fileStartTime = System.DateTime.Now;
            iEndIndex = -1;
            try
            {
                iHigh = iHighIn;
                iLow = iLowIn;

                while (true)
                {
                    // Once the bounds are adjacent, iLow is the last file earlier than dtEndTime.
                    if (iHigh == iLow + 1)
                    {
                        iEndIndex = iLow;
                        break;
                    }

                    iMid = iLow + (iHigh - iLow) / 2;
                    // location 1
                    iMidReference = iMid;

                    // Probes upward from the midpoint first, the reverse of the start search,
                    // until it finds a valid stamp or reaches iHigh.
                    do
                    {
                        bTryMore = true;

                        if (dicBadIndex.ContainsKey(iMid))
                        {
                            bTryMore = false;
                        }
                        else
                        {
                            sFileName = arrFileInfo[iMid].Name;
                            if (!Regex.IsMatch(sFileName, sPattern))
                            {
                                dicBadIndex.Add(iMid, iMid);
                                bTryMore = false;
                            }
                            else
                            {
                                functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sFileName.Substring(0, 16), out fileStartTime);
                                if (functionReturnValue != "")
                                {
                                    goto ExitRoutine;
                                }
                            }
                        }

                        if (!bTryMore)
                            iMid++;
                    } while (!bTryMore && iMid != iHigh);

                    // If nothing valid lies above the midpoint, it probes downward. Reaching iLow
                    // means no valid file sits strictly between the bounds, so iLow is the answer.
                    if (!bTryMore)
                    {
                        iMid = iMidReference;
                        do
                        {
                            bTryMore = true;
                            iMid--;
                            if (iMid == iLow)
                            {
                                iEndIndex = iLow;
                                goto ExitRoutine;
                            }
                            if (dicBadIndex.ContainsKey(iMid))
                            {
                                bTryMore = false;
                                continue;
                            }

                            sFileName = arrFileInfo[iMid].Name;
                            if (!Regex.IsMatch(sFileName, sPattern))
                            {
                                dicBadIndex.Add(iMid, iMid);
                                bTryMore = false;
                                continue;
                            }

                            functionReturnValue = AOLTime.ConditionedDataFileNameToDateTime(sFileName.Substring(0, 16), out fileStartTime);
                            if (functionReturnValue != "")
                            {
                                goto ExitRoutine;
                            }
                        } while (!bTryMore);
                    }

                    // Narrows the bounds the same way as the start search and keeps the same
                    // invariant.
                    if (fileStartTime == dtEndTime)
                    {
                        iEndIndex = iMid;
                        break;
                    }
                    else if (fileStartTime > dtEndTime)
                    {
                        iHigh = iMid;
                    }
                    else
                    {
                        iLow = iMid;
                    }
                }
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }

            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Applies the name filter, the exclusion list and the summary flags to one file, and
        /// appends the dataset to the three lists if it passes. A dataset missing from the summary
        /// is an error, which stops the caller's loop.
        /// </summary>
        private static string AddToAvailableList(string sDCRunName, string sFileName, string sTimeStamp, string sDatasetNamePattern,
            List<string> lstExistingDatasetU, ref List<string> lstAvailableDataset, ref List<string> lstTimestamp,
            ref List<string> lstDCRunName, Dictionary<string, bool[]> dicAppendixProperty, bool steadystate, bool goodToRun, bool perHour, bool perDay)
        {
            string functionReturnValue = "";
            try
            {
                // Takes the dataset name from character 17 of the name without extension, just
                // after the 16-character stamp and the space.
                string sDatasetName = Path.GetFileNameWithoutExtension(sFileName).Substring(17);

                // location 1 filter
                if (!Regex.IsMatch(sDatasetName, sDatasetNamePattern))
                    goto ExitRoutine;

                // location 2 existing in modelresdb
                if (lstExistingDatasetU.Contains(sDatasetName.ToUpper()))
                    goto ExitRoutine;

                // location 3 filter
                if (dicAppendixProperty.ContainsKey(sDatasetName.ToUpper()))
                {
                    if (perDay)
                    {
                        if (dicAppendixProperty[sDatasetName.ToUpper()][3])
                            goto AddToList;
                        else
                            goto ExitRoutine;
                    }
                    else if (perHour)
                    {
                        if (dicAppendixProperty[sDatasetName.ToUpper()][2])
                            goto AddToList;
                        else
                            goto ExitRoutine;
                    }
                    else
                    {
                        // Without per-day or per-hour, both flags must equal the requested values
                        // exactly. For example, steadystate = false selects only records whose
                        // steady-state field is not Y.
                        if (dicAppendixProperty[sDatasetName.ToUpper()][0] != steadystate)
                            goto ExitRoutine;

                        if (dicAppendixProperty[sDatasetName.ToUpper()][1] != goodToRun)
                            goto ExitRoutine;
                    }
                }
                else
                {
                    functionReturnValue = string.Format(AOLLocalization.Properties.Resources.DatasetNameNotRecognized, sDatasetName);
                    goto ExitRoutine;
                }

                // All three lists are appended together, so index k in each list describes the
                // same dataset.
                AddToList:
                lstTimestamp.Add(sTimeStamp);
                lstAvailableDataset.Add(sDatasetName);
                lstDCRunName.Add(sDCRunName);
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }

            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Writes sFileContent to sPathName through PutFileContent and passes back its error with
        /// the routine name appended.
        /// </summary>
        public static string SetModelResultsOutputValue(string sPathName, string sFileContent)
        {
            string functionReturnValue = "";
            try
            {
                functionReturnValue = FileFolderUtils.PutFileContent(sPathName, sFileContent);

                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }
            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// A missing file is not an error: sFileContent stays empty and an empty string is
        /// returned.
        /// </summary>
        public static string GetModelResultsOutputValue(string sPathName, out string sFileContent)
        {
            string functionReturnValue = "";
            sFileContent = "";
            try
            {
                if (!File.Exists(sPathName))
                    goto ExitRoutine;

                functionReturnValue = FileFolderUtils.GetFileContent(out sFileContent, sPathName);

                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }
            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Deletes every row of the ChangeLogs table through the configuration database connection.
        /// </summary>
        public static string ClearChangeLog()
        {
            string functionReturnValue = "";
            try
            {
                string sCmd = "DELETE FROM ChangeLogs";
                functionReturnValue = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sCmd);
                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }
            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return functionReturnValue;
        }


        /// <summary>
        /// Runs the variable, run-sequence and result-set completion steps in that fixed order,
        /// each receiving Pw. The first step to report an error stops the rest.
        /// </summary>
        public string ExecuteRunSequences(IAOLConfig xConfigObj, string sPw, List<string> lstSeqName, IAOLMessageBox xAOLMessageBox)
        {
            string functionReturnValue = "";
            try
            {
                functionReturnValue = CompleteVariableUpdate(xConfigObj, Pw);
                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;

                functionReturnValue = CompleteRunSequenceUpdate(xConfigObj, Pw);
                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;

                functionReturnValue = CompleteResultSetUpdate(xConfigObj, Pw);
                if (functionReturnValue.Length > 0)
                    goto ExitRoutine;

            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }
            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        private string ExecuteARunSequence(IAOLConfig xConfigObj, string sPw, string sSeqName, IAOLMessageBox xAOLMessageBox)
        {
            string functionReturnValue = "";

            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        private string RunModelAgainstADataSet(IAOLConfig xConfigObj, string sPw, string sDataSetName, IAOLMessageBox xAOLMessageBox)
        {
            string functionReturnValue = "";

            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Finds a default snapshot name that is neither an existing .txt file in
        /// ProjectPath\SnapShots nor a row in the Snapshots table.
        /// </summary>
        public static string GetDefaultVSnapshotName(out string sDefaultname)
        {
            string functionReturnValue = "";

            string sPattern;
            List<string> lstSS;
            string sCmd = string.Empty;
            sDefaultname = "";
            try
            {
                string sSnapshotPath = Path.Combine(AppContentBase.ProjectPath, "SnapShots");
                sPattern = "*.txt";
                functionReturnValue = FileFolderUtils.GetFileNameListWOExt(sSnapshotPath, sPattern, out lstSS);

                if (functionReturnValue != "")
                    goto ExitRoutine;

                // Each candidate that is already in the table is appended to lstSS before the next
                // try, so the next call to GetDefaultSnapshotName receives it in the list. The
                // loop ends only on an unused name or an error.
                while (true)
                {
                    functionReturnValue = NameUtils.GetDefaultSnapshotName(lstSS, out sDefaultname);

                    if (functionReturnValue != "")
                        goto ExitRoutine;

                    // Single quotes in the candidate are doubled so it stays inside the SQL string
                    // literal.
                    sCmd = "SELECT COUNT(*) As MyCount FROM Snapshots WHERE Name='" + sDefaultname?.Replace("'", "''") + "'";
                    int iCount;

                    // The count runs under m_cnCfgDBSQLLockObject, so it does not overlap other
                    // code that takes the same lock on the configuration database connection.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = SQLDBUtils.CountRs(GetCfgDBCn(), sCmd, out iCount);
                    }

                    if (functionReturnValue != "")
                        goto ExitRoutine;

                    if (iCount == 0)
                        goto ExitRoutine;

                    lstSS.Add(sDefaultname);
                }
            }
            catch (Exception excep)
            {
                functionReturnValue = excep.Message + "\r\n" + excep.StackTrace;
            }

            ExitRoutine:
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Same search as the overload above, but the candidates come from the template
        /// "&lt;snapshot type name&gt;_&lt;sResultsetName&gt;"; for example, type member X with
        /// result set R1 gives "X_R1".
        /// </summary>
        public static string GetDefaultVSnapshotName(string sResultsetName, SnapshotTypeEnum iSnapshotType, out string sDefaultname)
        {
            string sErrMsg = "";

            string sPattern;
            List<string> lstSS;
            string sCmd = string.Empty;
            sDefaultname = "";
            try
            {
                string sSnapshotPath = Path.Combine(AppContentBase.ProjectPath, "SnapShots");
                sPattern = "*.txt";
                sErrMsg = FileFolderUtils.GetFileNameListWOExt(sSnapshotPath, sPattern, out lstSS);

                if (sErrMsg != "")
                    goto ExitRoutine;

                int iCount;
                string sTemplate = iSnapshotType.ToString() + "_" + sResultsetName;
                while (true)
                {
                    sErrMsg = NameUtils.GetDefaultName(lstSS, sTemplate, false, out sDefaultname);

                    if (sErrMsg != "")
                        goto ExitRoutine;

                    sCmd = "SELECT COUNT(*) As MyCount FROM Snapshots WHERE Name='" + sDefaultname?.Replace("'", "''") + "'";
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErrMsg = SQLDBUtils.CountRs(GetCfgDBCn(), sCmd, out iCount);
                    }

                    if (sErrMsg != "")
                        goto ExitRoutine;

                    // A zero count means the candidate is unused and becomes sDefaultname.
                    if (iCount == 0)
                        goto ExitRoutine;

                    // Add it to file name list.
                    lstSS.Add(sDefaultname);
                }
            }
            catch (Exception excep)
            {
                sErrMsg = excep.Message + "\r\n" + excep.StackTrace;
            }

            ExitRoutine:
            if (sErrMsg.Length > 0)
            {
                sErrMsg = sErrMsg + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrMsg;
        }
    }
}

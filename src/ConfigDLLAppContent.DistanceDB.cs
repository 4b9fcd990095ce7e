#region Model notes
//  Dataset: a collection of tag-value time series over certain time stamps

#endregion Model notes

#region Using directives

using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using SimulatorUtils;
using AOLLocalization.Properties;
using AOLBDUtils;
using AOLService;
using AOLUtils;
using AOLUtils.PIIntegratorInterface;
using AspenTech.AspenCxs;
using System.Reflection.Emit;
using AOLDUtilM;
using System.Linq;
#endregion Using directives

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /************************
      CALLED BY
	------------------------------
	string InitializeDistanceDB(AOLUtils.NormalizationPurposeEnum iNormalizationPurpose, string sDCRName, string sWorkDir, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance, DataToIncludeEnum iDataToInclude, out List<List<float>> lstNormalizedTagValueList, out List<string> lstTimeStamp, out List<string> lstTagName)
      ************************/
        private string GetNormalizedTagValueList(AOLUtils.NormalizationPurposeEnum iNormalizationPurpose, List<string> lstTagName, string sConditionedByTimeStampsPath, string sWorkDir, SqlConnection cn, DataToIncludeEnum iDataToInclude, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance, out List<List<float>> lstNormalizedTagValueList, out List<string> lstTimeStamp)
        {
            // Builds one normalized series per tag. Time stamps come from the dataset table in
            // database order, each time stamp's conditioned file adds one value to every tag's
            // list, and each finished list goes through DataUtils.NormalizedTagValue. Returns ""
            // on success or an error text; after an error the out lists hold whatever was added
            // before it.
            string sReturnMessage = "";
            int nTimeStampCount;
            List<List<float>> ltl = new List<List<float>>();
            // Keyed by upper-cased tag name, each list gets one value per time stamp file in the
            // order the time stamps are read, so position i in every list belongs to
            // lstTimeStamp[i].
            Dictionary<string, List<float>> dic = new Dictionary<string, List<float>>();
            List<float> lst = null;

            // The out lists are assigned first so callers get empty, non-null lists even when the
            // folder check or a later step exits early.
            lstNormalizedTagValueList = new List<List<float>>();
            lstTimeStamp = new List<string>();
            try
            {
                if (!Directory.Exists(sConditionedByTimeStampsPath))
                {
                    sReturnMessage = string.Format(Resources.FolderDoesNotExist, sConditionedByTimeStampsPath);
                    goto ExitSub; 
                }

                // arrange tag values by time stamp
                sReturnMessage = GetTimestampListFromDB(cn, sWorkDir, iDataToInclude, out lstTimeStamp);
                // The IDX order returned here is the order values are appended, so it fixes the
                // position of each time stamp inside every tag list.
                if (sReturnMessage != "")
                    goto ExitSub; 
                nTimeStampCount = lstTimeStamp.Count;

                dic.Clear();
                // Each time stamp must have exactly one matching file; the first time stamp that
                // fails stops the loop and leaves partly filled lists in the dictionary.
                foreach (string sTimeStamp in lstTimeStamp)
                {
                    sReturnMessage = GetTagValuesByATimeStamp(sConditionedByTimeStampsPath, sTimeStamp, ref dic);
                    if(sReturnMessage != "")
                        goto ExitSub;
                } // foreach sTimeStamp

                // The order of dic.Values gives each tag its index in ltl, and that index becomes
                // tagIndex here and the position j that InitializeDistanceDB writes as TIDX.
                ltl.AddRange(dic.Values);
                // Every tag must appear in every time stamp file. With 12 time stamps, a tag
                // missing from one file has 11 values and fails here. Because keys are
                // upper-cased, two tags that differ only in case share one list of 24 values and
                // also fail. An empty dictionary passes this check and gives an empty result.
                if (ltl.Exists(delegate(List<float> tmpL) { return tmpL.Count != nTimeStampCount; })) 
                { 
                    sReturnMessage = Resources.TagValueCountDoesNotMatch; goto ExitSub; 
                }
                
                for (int tagIndex = 0; tagIndex < ltl.Count; tagIndex++)
                {
                    // After the count check every list holds nTimeStampCount values, so this test
                    // trips on the first tag exactly when there are fewer than 10 time stamps. The
                    // message wording depends only on whether the purpose is robust abnormal data
                    // point detection, and the tag name is read from lstTagName at the same index.
                    if (ltl[tagIndex].Count < 10 ) 
                     {
                         if (iNormalizationPurpose == NormalizationPurposeEnum.ROBUST_ABNORMAL_DATA_POINT_DETECTION) {sReturnMessage = string.Format(Resources.TagContainsFewerThanDataPointsMoreDataPointsAreRequiredForOutlierDetection, lstTagName[tagIndex], 10.ToString()); }
                         else { sReturnMessage = string.Format(Resources.TagContainsFewerThanDataPointsMoreDataPointsAreRequiredForSmartSampling, lstTagName[tagIndex], 10.ToString()); }
                         goto ExitSub;
                     }
                    // Each tag is normalized separately with the same threshold and tolerances;
                    // the first failure stops the loop, so the out list then holds only the tags
                    // normalized before it.
                    sReturnMessage = DataUtils.NormalizedTagValue(ltl[tagIndex], bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance, out lst); if (sReturnMessage != "") goto ExitSub;
 
                    lstNormalizedTagValueList.Add(lst);
                } // for tagIdex

            }
            catch (System.Exception theException)
            {
                // Any exception becomes the returned message with its stack trace, so callers only
                // ever receive a string and never a thrown error.
                sReturnMessage = theException.Message + "\r\n" + theException.StackTrace;
            }
        // Every exit reaches this label, from the gotos and from the catch alike; a non-empty
        // message gets the class name and method signature appended so that nested errors show
        // which routine failed.
        ExitSub:
            if (sReturnMessage != "")
                sReturnMessage = sReturnMessage + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();

            return sReturnMessage;
        }

        /************************
          CALLED BY
	------------------------------
	string GetNormalizedTagValueList(AOLUtils.NormalizationPurposeEnum iNormalizationPurpose, List<string> lstTagName, string sConditionedByTimeStampsPath, string sWorkDir, SqlConnection cn, DataToIncludeEnum iDataToInclude, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance, out List<List<float>> lstNormalizedTagValueList, out List<string> lstTimeStamp)
      ************************/
        private string GetTimestampListFromDB(SqlConnection cn, string sWorkDir, DataToIncludeEnum iDataToInclude, out List<string> lstTimeStamp)
        {
            // Reads the dataset table's time stamps in IDX order by exporting them to a text file
            // in sWorkDir and reading that file back, one time stamp per line.
            string sReturnMessage = "";
            string sFileFullName = "", sSqlStr, sTmp = "";
            string[] sLines = null;
            string[] ssFields = null;

            lstTimeStamp = new List<string>();
            try
            {
                // The export file name and the table name are both picked with iDataToInclude as
                // an index into SQLDBUtils lists, so the enum value must fall inside both lists; a
                // file of the same name from an earlier run is deleted before exporting.
                sFileFullName = Path.Combine(sWorkDir, SQLDBUtils.m_DatasetFileNameList[(int)iDataToInclude]);
                if (File.Exists(sFileFullName)) { File.Delete(sFileFullName); }
                string tablePrefix = SQLDBUtils.m_DatasetTableNameList[(int)iDataToInclude];
                // The database name is bracket-quoted with any ']' doubled, so a name "a]b"
                // becomes [a]]b]; ORDER BY IDX returns the time stamps in the order their IDX
                // values were assigned at insert.
                sSqlStr = "SELECT TimeStamp FROM " + string.Format("[{0}].[dbo].[{1}]", cn.Database.Replace("]", "]]"), tablePrefix) + " ORDER BY IDX ";
                sReturnMessage = SQLDBUtils.ExecuteExportTableInfo2TxtFile(cn, sSqlStr, sFileFullName, AOLConstants.StringSemicolon, "");
                if (sReturnMessage.Length > 0) { goto ExitSub; }

                sReturnMessage = FileFolderUtils.GetFileContent(out sTmp, sFileFullName);
                if (sReturnMessage != "")
                    goto ExitSub;
                // A blank export, for instance from an empty dataset table, is reported as an
                // error rather than returned as an empty list.
                if (string.IsNullOrWhiteSpace(sTmp))
                {
                    sReturnMessage = Resources.FileContentIsBlank;
                    goto ExitSub;
                }
                // The split drops empty lines; each remaining line must be a single field, so a
                // value that contains a semicolon is reported with its field count instead of
                // being cut.
                sLines = sTmp.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                lstTimeStamp.Clear();
                for (int lineNumber=0; lineNumber<sLines.Length; lineNumber++)
                {
                    if (!string.IsNullOrWhiteSpace(sLines[lineNumber]))
                    {
                        ssFields = sLines[lineNumber].Split(AOLConstants.CharArraySemicolon);
                        if (ssFields.Length !=1)
                        { sReturnMessage = string.Format(Resources.LineContainsFieldsNotAsExpected, sLines[lineNumber], ssFields.Length.ToString(), 1); goto ExitSub; }
                        lstTimeStamp.Add(ssFields[0]);
                    }//if
                }//for lineNumber
            }
            catch (System.Exception theException)
            {
                sReturnMessage = theException.Message + "\r\n"+ theException.StackTrace;
            }
        ExitSub:
            if (sReturnMessage != "")
                sReturnMessage = sReturnMessage + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();

            return sReturnMessage;
        }
        /************************
         Local Function: Get Tag Name From DB
      ************************/
        private string GetTagNameListFromDB(SqlConnection cn, string sWorkDir, DataToIncludeEnum iDataToInclude, out List<string> lstTagName)
        {
            // Uses the same export-and-read-back approach as the time stamp reader, applied to
            // TagNameTIDXs in TIDX order through the fixed file TagNameTIDXs.txt in sWorkDir.
            // InitializeDistanceDB writes a bulk insert data file with that same name in sWorkDir,
            // and this method deletes it and writes the export in its place.
            string sReturnMessage = "";
            string sFileFullName = "", sSqlStr, sTmp = "";
            string[] sLines = null;
            string[] ssFields = null;

            lstTagName = new List<string>();
            try
            {
                sFileFullName = Path.Combine(sWorkDir, "TagNameTIDXs.txt");
                if (File.Exists(sFileFullName)) { File.Delete(sFileFullName); }

                // When the table was filled by InitializeDistanceDB, each TIDX is the name's
                // position in GetTagList's result, so this ordering returns the names in that
                // original list order.
                sSqlStr = "SELECT TagName FROM " + string.Format("[{0}].[dbo].[{1}]", cn.Database.Replace("]", "]]"), "TagNameTIDXs") + " ORDER BY TIDX ";
                sReturnMessage = SQLDBUtils.ExecuteExportTableInfo2TxtFile(cn, sSqlStr, sFileFullName, AOLConstants.StringSemicolon, "");
                if (sReturnMessage.Length > 0) { goto ExitSub; }

                sReturnMessage = FileFolderUtils.GetFileContent(out sTmp, sFileFullName);
                if (sReturnMessage != "")
                    goto ExitSub;
                if (string.IsNullOrWhiteSpace(sTmp))
                {
                    sReturnMessage = Resources.FileContentIsBlank;
                    goto ExitSub;
                }
                sLines = sTmp.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                lstTagName.Clear();
                for (int lineNumber = 0; lineNumber < sLines.Length; lineNumber++)
                {
                    if (!string.IsNullOrWhiteSpace(sLines[lineNumber]))
                    {
                        ssFields = sLines[lineNumber].Split(AOLConstants.CharArraySemicolon);
                        if (ssFields.Length != 1)
                        { sReturnMessage = string.Format(Resources.LineContainsFieldsNotAsExpected, sLines[lineNumber], ssFields.Length.ToString(), 1); goto ExitSub; }
                        lstTagName.Add(ssFields[0]);
                    }//if
                }//for lineNumber
            }
            catch (System.Exception theException)
            {
                sReturnMessage = theException.Message + "\r\n"+ theException.StackTrace;
            }
        ExitSub:
            if (sReturnMessage != "")
                sReturnMessage = sReturnMessage + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();

            return sReturnMessage;
        }
        /************************
        CALLED BY
	------------------------------
          string GetNormalizedTagValueList(AOLUtils.NormalizationPurposeEnum iNormalizationPurpose, List<string> lstTagName, string sConditionedByTimeStampsPath, string sWorkDir, SqlConnection cn, DataToIncludeEnum iDataToInclude, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance, out List<List<float>> lstNormalizedTagValueList, out List<string> lstTimeStamp)
      ************************/
        private string GetTagValuesByATimeStamp(string sConditionedByTimeStampsPath, string sTimeStamp, ref Dictionary<string, List<float>> dicTagValues)
        {
            // Appends one value per tag from the conditioned file of a single time stamp to
            // dicTagValues. The dictionary carries over between calls, so calling this once per
            // time stamp, in order, builds lists whose positions line up.
            string sReturnMessage = "";
            string[] sLines;
            string[] ssFields;
            string sFileFullName;
            string sTmp;
            string sPattern;
            FileInfo[] fileInfoArray;
            string sTagName = "";
            float fVal;

            try
            {
                // A null dictionary exits with an empty message, which callers treat as success,
                // and no file is read.
                if (dicTagValues == null)
                { goto ExitSub; }

                DirectoryInfo di = new DirectoryInfo(sConditionedByTimeStampsPath);

                // The file name must start with the exact time stamp followed by a space; for a
                // time stamp T, "T anything.txt" matches. Zero matches and several matches are
                // both errors, and the count found is reported.
                sPattern = sTimeStamp + " *.txt";
                fileInfoArray = di.GetFiles(sPattern);
                if (fileInfoArray.Length != 1)
                { sReturnMessage = string.Format(Resources.FoundMatchingFilesUnderFolderForPatternWhileExactlyOneMatchIsExpected, fileInfoArray.Length.ToString(), sConditionedByTimeStampsPath, sPattern); goto ExitSub; }

                sFileFullName = fileInfoArray[0].FullName;
                sReturnMessage = FileFolderUtils.GetFileContent(out sTmp, sFileFullName);
                if (sReturnMessage != "")
                    goto ExitSub;
                // A file with only whitespace is an error, so every time stamp file must
                // contribute at least its header.
                if (string.IsNullOrWhiteSpace(sTmp))
                {
                    sReturnMessage = Resources.FileContentIsBlank;
                    goto ExitSub;
                }
                // The split keeps empty entries so line positions stay fixed; indexes 0 to 2 are
                // skipped as the file's three header lines.
                sLines = sTmp.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
 
                for (int lineNumber = 3; lineNumber < sLines.Length; lineNumber++)
                {
                    if (!string.IsNullOrEmpty(sLines[lineNumber]))
                    {
                        // Field 0 is the tag name and field 4 is the value. A line with fewer than
                        // five fields throws at the index, and the catch turns that into the
                        // returned message.
                        ssFields = sLines[lineNumber].Split(AOLConstants.CharArraySemicolon);
                        if (ssFields != null && ssFields.Length != 0)
                        {
                            sTagName = ssFields[0];

                            // The value is parsed with the en-US culture and any number style, so
                            // "1,234.5" reads as 1234.5 whatever the machine's locale is.
                            fVal = float.Parse(ssFields[4], NumberStyles.Any, AOLConstants.Culture_enUS);

                            // Keys are upper-cased, so "Tag1" and "TAG1" go into the same list; a
                            // tag's list is created by the first time stamp that mentions it.
                            if (!dicTagValues.ContainsKey(sTagName.ToUpper()))
                            {
                                dicTagValues[sTagName.ToUpper()] = new List<float>(); 
                            }
                            dicTagValues[sTagName.ToUpper()].Add(fVal);
                        }//if ssFields
                    }//if String.IsNullOrEmpty
                }//for lineNumber

            }
            catch (System.Exception theException)
            {
                sReturnMessage = theException.Message + "\r\n"+ theException.StackTrace;
            }
        ExitSub:
            if (sReturnMessage != "")
                sReturnMessage = sReturnMessage + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();

            return sReturnMessage;
        }

        /************************
         
        CALLED BY
	------------------------------
          string InitializeDistanceDB(AOLUtils.NormalizationPurposeEnum iNormalizationPurpose, string sDCRName, string sWorkDir, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance, DataToIncludeEnum iDataToInclude, out List<List<float>> lstNormalizedTagValueList, out List<string> lstTimeStamp, out List<string> lstTagName)
      ************************/
        private string GetTagList(string sConditionedByTimeStampsPath, string sFirstTimestamp, out List<string> lstTagName)
        {
            // Lists tag names in the order they appear in the conditioned file of one time stamp.
            // It reads the same layout as GetTagValuesByATimeStamp: three header lines, then one
            // tag per line with its name in field 0.
            string sReturnMessage = "";
            string[] sLines;
            string[] ssFields;
            string sFileFullName;
            string sTmp;
            string sPattern;
            FileInfo[] fileInfoArray;

            lstTagName = new List<string>();
            try
            {
                // A missing folder is reported as an error rather than returned as an empty tag
                // list.
                if (!Directory.Exists(sConditionedByTimeStampsPath))
                {
                    sReturnMessage = string.Format(Resources.FolderDoesNotExist, sConditionedByTimeStampsPath);
                    goto ExitSub;
                }
                DirectoryInfo di = new DirectoryInfo(sConditionedByTimeStampsPath);

                sPattern = sFirstTimestamp + " *.txt";
                fileInfoArray = di.GetFiles(sPattern);
                if (fileInfoArray.Length != 1)
                { sReturnMessage = string.Format(Resources.FoundMatchingFilesUnderFolderForPatternWhileExactlyOneMatchIsExpected, fileInfoArray.Length.ToString(), sConditionedByTimeStampsPath, sPattern)
                    ; goto ExitSub; }

                // The file is found with the same time stamp plus space pattern as the value
                // reader, and the same exactly-one-match rule applies.
                sFileFullName = fileInfoArray[0].FullName;
                sReturnMessage = FileFolderUtils.GetFileContent(out sTmp, sFileFullName);
                if (sReturnMessage != "")
                    goto ExitSub;
                if (string.IsNullOrWhiteSpace(sTmp))
                {
                    sReturnMessage = Resources.FileContentIsBlank;
                    goto ExitSub;
                }
                sLines = sTmp.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);

                for (int lineNumber = 3; lineNumber < sLines.Length; lineNumber++)
                {
                    if (!string.IsNullOrEmpty(sLines[lineNumber]))
                    {
                        ssFields = sLines[lineNumber].Split(AOLConstants.CharArraySemicolon);

                        // Names are added exactly as written, without upper-casing or removing
                        // duplicates. Field count is not checked, and only field 0 is read.
                        lstTagName.Add(ssFields[0]);
                           
                    }//if String.IsNullOrEmpty
                }//for lineNumber

            }
            catch (System.Exception theException)
            {
                sReturnMessage = theException.Message + "\r\n"+ theException.StackTrace;
            }
        ExitSub:
            if (sReturnMessage != "")
                sReturnMessage = sReturnMessage + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();

            return sReturnMessage;
        }

        /// <summary>
        /// Ensures the distance database for one data conditioning run is attached and holds three
        /// tables: the selected dataset's time stamps, tag names with their indexes, and normalized
        /// values. Each table is filled only when a count finds zero rows, so a later call skips
        /// stages already done. Returns "" on success.
        /// </summary>
        public string InitializeDistanceDB(AOLUtils.NormalizationPurposeEnum iNormalizationPurpose, string sDCRName, string sWorkDir, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance, DataToIncludeEnum iDataToInclude, out List<List<float>> lstNormalizedTagValueList, out List<string> lstTimeStamp, out List<string> lstTagName)
        {
            string sReturnMessage = "";
            string sPath, sConditionedByTimeStampsPath, sDistanceDataFileFullName, sDistanceLogFileFullName, sFileContent, sTmp, sSqlStr;
            string[] sLines;
            string[] ssFields;
            List<string> lst = new List<string>();
 
            string sDataFileFullName;
            SqlConnection cn = null;
            string sFormatFile, sFormatFileContent;
            List<string> lstData = new List<string>();

            int nCount;

            string sInitialTimeStamp = "";
            DataTable dt = null;

            // lstTagName is filled only when the tag table is built in this call. lstTimeStamp is
            // filled when the dataset or normalized stage runs, and lstNormalizedTagValueList only
            // when the normalized stage runs, so a call on a fully populated database returns all
            // three lists empty.
            lstTagName = new List<string>();
            lstNormalizedTagValueList = new List<List<float>>();
            lstTimeStamp = new List<string>();
            try
            {
                // create dataset if it does not exit ..
                sPath = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName);
                sConditionedByTimeStampsPath = Path.Combine(sPath, "ConditionedByTimeStamps");
               
                // A run folder that does not exist is not an error: the method returns "" with
                // empty lists.
                if (!Directory.Exists(sPath))
                {
                    goto ExitSub;
                }
                // Create distance data file
                sDistanceDataFileFullName = Path.Combine(sPath, FileNames.DistanceDataFileName);
                sDistanceLogFileFullName = Path.Combine(sPath, FileNames.DistanceLogFileName);
                {
                    sReturnMessage = ProjectUtils.CheckDataFileFullName(sDistanceDataFileFullName);    if (sReturnMessage != "")        goto ExitSub;

                   // When the run has no distance data file yet, both the data file and the log
                   // file are copied from AOLXeqDir, and the log copy overwrites any log already
                   // in the run folder; an existing data file is left as it is.
                   if (!File.Exists(sDistanceDataFileFullName))
                   {
                       string sDistanceDataFileFullNameOriginal = Path.Combine(AppContentBase.AOLXeqDir, FileNames.DistanceDataFileName);
                       string sDistanceLogFileFullNameOriginal = Path.Combine(AppContentBase.AOLXeqDir, FileNames.DistanceLogFileName);
                       File.Copy(sDistanceDataFileFullNameOriginal, sDistanceDataFileFullName, true);
                       File.Copy(sDistanceLogFileFullNameOriginal, sDistanceLogFileFullName, true);


                   }
                }

                // The database is created from the data and log file pair for this project and run
                // name. A separate call then opens the connection used by every later query, and
                // that connection is handed to SQLDBUtils.CloseDBConnection at ExitSub on every
                // path.
                sReturnMessage = SQLDBUtils.CreateSqlDBFromProjectNameDCRNameExistingFiles(AppContentBase.ProjectName, sDCRName, sDistanceDataFileFullName, sDistanceLogFileFullName);
                if (sReturnMessage != "") {  goto ExitSub; }

                string tablePrefix = SQLDBUtils.m_DatasetTableNameList[(int)iDataToInclude];

                sReturnMessage = SQLDBUtils.ConnectToDBByProjectNameDCRNameDataFilePathName(AppContentBase.ProjectName, sDCRName, sDistanceDataFileFullName, out cn);
                if (sReturnMessage != "") { goto ExitSub; }

                // tablePrefix, chosen by iDataToInclude, names the dataset table; a row count of
                // zero starts the first stage.
                sSqlStr = "SELECT COUNT(*) AS MyCount FROM " + tablePrefix;
                sReturnMessage = SQLDBUtils.CountRs(cn, sSqlStr, out nCount);
                if (sReturnMessage != "") { goto ExitSub; }

                if (nCount == 0)
                {
                    // assemble the record
                    sReturnMessage = GetConditionedDatasetListContent(sDCRName, out sFileContent);
                    if (sReturnMessage != "")
                    {
                        goto ExitSub;
                    }
                    if (string.IsNullOrWhiteSpace(sFileContent))
                    {
                        goto ExitSub;
                    }
                    // The dataset list has three header lines. Each later non-blank line must have
                    // exactly nine semicolon-separated fields, with the time stamp in field 1 and
                    // the inclusion flags in fields 2 to 5.
                    sLines = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);

                    lstTimeStamp.Clear();
                    for (int lineNumber = 3; lineNumber < sLines.Length; lineNumber++)
                    {
                        if (!string.IsNullOrWhiteSpace(sLines[lineNumber]))
                        {
                            ssFields = sLines[lineNumber].Split(AOLConstants.CharArraySemicolon);
                            if ( ssFields.Length != 9 )
                            { sReturnMessage = string.Format(Resources.LineContainsFieldsNotAsExpected, sLines[lineNumber], ssFields.Length.ToString(), 9 );goto ExitSub; }
                            // For set points only, a row needs "Y" in both fields 2 and 3; for all
                            // data, it needs "Y" in field 4; any other choice reads field 5. Rows
                            // keep file order, so flags Y, N, Y keep the first and third time
                            // stamps.
                            if (iDataToInclude == DataToIncludeEnum.YYSETPOINTSONLY)
                            {
                                if (ssFields[2] == "Y" && ssFields[3] == "Y")
                                {
                                    lstTimeStamp.Add(ssFields[1]);
                                }
                            }
                            else if (iDataToInclude == DataToIncludeEnum.YYALLDATA)
                            {
                                if (ssFields[4] == "Y")
                                {
                                    lstTimeStamp.Add(ssFields[1]);
                                }
                            }
                            else
                            {
                                if (ssFields[5] == "Y")
                                {
                                    lstTimeStamp.Add(ssFields[1]);
                                }
                            }
                        } // if sLines[lineNumber]
                    }
                    // At least 10 selected time stamps are required before anything is inserted; a
                    // shorter selection leaves the dataset table empty, so the next call runs this
                    // stage again.
                    if (lstTimeStamp.Count < 10)
                    {
                        sReturnMessage = String.Format(Resources.TheMinimumNumberOfDataPointsRequiredForOutlierDetectionOrSmartSamplingIsThereAreOnlyDataPBBB, 10.ToString(), lstTimeStamp.Count.ToString());
                        goto ExitSub;
                    }
                    // The first selected time stamp is kept so the tag stage can locate the first
                    // conditioned file without querying the table it just filled.
                    sInitialTimeStamp = lstTimeStamp[0];

                    lst.Clear();
                    lst.Add("TimeStamp");
                    lst.Add("IDX");
                    sReturnMessage = SQLDBUtils.GetSQLSchemaForDatasetBulkInsert(AOLConstants.StringSemicolon, out sFormatFileContent);
                    if (sReturnMessage != "") { goto ExitSub; }

                    lstData.Clear();
                    lstData.Add(String.Join(AOLConstants.StringSemicolon, lst));
                    nCount = lstTimeStamp.Count;
                    // Each time stamp gets its list position as IDX, so stamps A, B, C become rows
                    // "A;0", "B;1", "C;2", and ORDER BY IDX reads them back in this order.
                    for (int lineNumber = 0; lineNumber < nCount; lineNumber++)
                    {
                        lstData.Add(lstTimeStamp[lineNumber] + AOLConstants.StringSemicolon + lineNumber.ToString());
                    }

                    sFileContent = string.Join("\r\n", lstData);

                    // All three stages use this one format file path in sWorkDir; each stage
                    // deletes it and rewrites it with its own schema just before its bulk insert.
                    sTmp = Path.Combine(sWorkDir, "Schema.fmt");
                    if (File.Exists(sTmp))
                    {
                        File.Delete(sTmp);
                    }
                    sReturnMessage = FileFolderUtils.PutFileContentWithEncoding(sTmp, Encoding.Default, sFormatFileContent);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }


                    sFormatFile = Path.Combine( sWorkDir, "Schema.fmt");

                    sDataFileFullName = Path.Combine(sWorkDir, SQLDBUtils.m_DatasetFileNameList[(int)iDataToInclude]);
                    if (File.Exists(sDataFileFullName)) { File.Delete(sDataFileFullName); }
                    sReturnMessage = FileFolderUtils.PutFileContent(sDataFileFullName, sFileContent);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }

                    // Both file paths are quoted in the SQL text with single quotes doubled. BULK
                    // INSERT is executed by the SQL Server instance, which opens the files by
                    // these paths.
                    sSqlStr = string.Format("bulk insert " + tablePrefix + " from '{0}' with (fieldterminator = ';', rowterminator = '\r\n',  firstrow = 2, FORMATFILE  = '{1}')", sDataFileFullName.Replace("'", "''"), sFormatFile.Replace("'", "''"));
                    sReturnMessage = SQLDBUtils.ExecuteNonQuery(cn, sSqlStr);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }


                    sTmp = "SELECT COUNT(*) AS MyCount FROM " + tablePrefix;
                    nCount = lstTimeStamp.Count; 
                    // ChangeAndConfirm receives an empty change statement, the count query and the
                    // expected row count, which here is the number of selected time stamps.
                    sReturnMessage = SQLDBUtils.ChangeAndConfirm(cn, "" , sTmp, nCount);
                    if (sReturnMessage != "")
                    { goto ExitSub; }

                }//if nCount == 0

                // TagNameTIDXs

                sSqlStr = "SELECT COUNT(*) AS MyCount FROM TagNameTIDXs";
                sReturnMessage = SQLDBUtils.CountRs(cn, sSqlStr, out nCount);
                if (sReturnMessage != "") { goto ExitSub; }

                if (nCount == 0)
                {
                    // If the dataset table already had rows, no time stamp was selected in this
                    // call, so the row with IDX 0 supplies the first one; when that query returns
                    // no row, Rows[0] throws and the catch reports it.
                    if (sInitialTimeStamp == "")
                    {
                        sSqlStr = "SELECT Timestamp FROM " + tablePrefix + " WHERE IDX=0";
                        sReturnMessage = SQLDBUtils.GetCliRS(cn, sSqlStr, out dt);
                        if (sReturnMessage != "")
                        { goto ExitSub; }
                        sInitialTimeStamp = dt.Rows[0]["Timestamp"].ToString();
                    }

                    // Tag names and their order come only from the conditioned file of the first
                    // time stamp.
                    sReturnMessage = GetTagList(sConditionedByTimeStampsPath, sInitialTimeStamp, out lstTagName);
                    if (sReturnMessage != "")
                    {
                        goto ExitSub;
                    }

                    lst.Clear();
                    lst.Add("TagName");
                    lst.Add("TIDX");
                    sReturnMessage = SQLDBUtils.GetSQLSchemaForTagNameTIDXsBulkInsert(AOLConstants.StringSemicolon, out sFormatFileContent);
                    if (sReturnMessage != "") { goto ExitSub; }

                    lstData.Clear();
                    lstData.Add(String.Join(AOLConstants.StringSemicolon, lst));
                    nCount = lstTagName.Count;
                    for (int lineNumber = 0; lineNumber < nCount; lineNumber++)
                    {
                        // TIDX is the name's position in lstTagName, so names P and Q become rows
                        // "P;0" and "Q;1".
                        lstData.Add(lstTagName[lineNumber] + AOLConstants.StringSemicolon + lineNumber.ToString());
                    }

                    sFileContent = string.Join("\r\n", lstData);

                    sTmp = Path.Combine(sWorkDir, "Schema.fmt");
                    if (File.Exists(sTmp))
                    {
                        File.Delete(sTmp);
                    }
                    sReturnMessage = FileFolderUtils.PutFileContentWithEncoding(sTmp, Encoding.Default, sFormatFileContent);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }


                    sFormatFile = Path.Combine(sWorkDir, "Schema.fmt");

                    sDataFileFullName = Path.Combine(sWorkDir, "TagNameTIDXs.txt");
                    if (File.Exists(sDataFileFullName)) { File.Delete(sDataFileFullName); }
                    sReturnMessage = FileFolderUtils.PutFileContent(sDataFileFullName, sFileContent);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }

                    sSqlStr = string.Format("bulk insert TagNameTIDXs from '{0}' with (fieldterminator = ';', rowterminator = '\\r\\n',  firstrow = 2, FORMATFILE  = '{1}')", sDataFileFullName.Replace("'", "''"), sFormatFile.Replace("'", "''"));
                    sReturnMessage = SQLDBUtils.ExecuteNonQuery(cn, sSqlStr);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }


                    sTmp = "SELECT COUNT(*) AS MyCount FROM TagNameTIDXs";
                    nCount = lstTagName.Count; 
                    sReturnMessage = SQLDBUtils.ChangeAndConfirm(cn, "", sTmp, nCount);
                    if (sReturnMessage != "")
                    { goto ExitSub; }

                }//if nCount == 0
                // NormalizedTagValues
                string sNormalizedTableName = SQLDBUtils.m_NormalizedTableNameList[(int)iDataToInclude]; 

                // The normalized table is also chosen by iDataToInclude, so each dataset choice
                // has its own normalized values.
                sSqlStr = "SELECT COUNT(*) AS MyCount FROM " + sNormalizedTableName;
                sReturnMessage = SQLDBUtils.CountRs(cn, sSqlStr, out nCount);
                if (sReturnMessage != "") { goto ExitSub; }

                if (nCount == 0)
                {
                    // This reloads the time stamps from the dataset table in IDX order, replaces
                    // lstTimeStamp, and reads every conditioned file again.
                    sReturnMessage = GetNormalizedTagValueList(iNormalizationPurpose, lstTagName, sConditionedByTimeStampsPath, sWorkDir, cn, iDataToInclude, bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance, out lstNormalizedTagValueList, out lstTimeStamp);
                    if (sReturnMessage != "")
                    {
                        goto ExitSub;
                    }

                    lst.Clear();
                    lst.Add("PIDX");
                    lst.Add("TIDX");
                    lst.Add("NormalizedValue");

                    sReturnMessage = SQLDBUtils.GetSQLSchemaForNormalizedBulkInsert(AOLConstants.StringSemicolon, out sFormatFileContent);
                    if (sReturnMessage != "") { goto ExitSub; }
                    sTmp = Path.Combine(sWorkDir, "Schema.fmt");
                    if (File.Exists(sTmp))
                    {
                        File.Delete(sTmp);
                    }
                    sReturnMessage = FileFolderUtils.PutFileContentWithEncoding(sTmp, Encoding.Default, sFormatFileContent);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }

                    lstData.Clear();
                    lstData.Add(String.Join(AOLConstants.StringSemicolon, lst));
                    // Each row has PIDX set to the time stamp position k and TIDX set to the tag
                    // position j. Values use the invariant culture, so the decimal mark is always
                    // '.'. For 2 tags over 3 time stamps this gives 6 rows; "1;0;0.25" is the
                    // second time stamp of the first tag.
                    for (int j = 0; j < lstNormalizedTagValueList.Count; j++)
                    {
                        for (int k = 0; k < lstNormalizedTagValueList[j].Count; k++)
                        {
                            lstData.Add(k.ToString() + AOLConstants.StringSemicolon + j.ToString() + AOLConstants.StringSemicolon + lstNormalizedTagValueList[j][k].ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    sFileContent = string.Join("\r\n", lstData);


                    sFormatFile = Path.Combine(sWorkDir, "Schema.fmt");

                    sDataFileFullName = Path.Combine(sWorkDir, SQLDBUtils.m_NormalizedFileNameList[(int)iDataToInclude]);
                    if (File.Exists(sDataFileFullName)) { File.Delete(sDataFileFullName); }
                    sReturnMessage = FileFolderUtils.PutFileContent(sDataFileFullName, sFileContent);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }

                    sSqlStr = string.Format("bulk insert {0} from '{1}' with (fieldterminator = ';', rowterminator = '\\r\\n',  firstrow = 2, FORMATFILE  = '{2}')", sNormalizedTableName, sDataFileFullName.Replace("'", "''"), sFormatFile.Replace("'", "''"));
                    sReturnMessage = SQLDBUtils.ExecuteNonQuery(cn, sSqlStr);
                    if (sReturnMessage.Length > 0) { goto ExitSub; }

                    sTmp = "SELECT COUNT(*) AS MyCount FROM " + sNormalizedTableName;
                    // The expected count treats every tag as having as many values as the first
                    // tag: 2 tags with 3 values each expects 6 rows.
                    nCount = lstNormalizedTagValueList.Count * lstNormalizedTagValueList[0].Count; 
                    sReturnMessage = SQLDBUtils.ChangeAndConfirm(cn, "", sTmp, nCount);
                    if (sReturnMessage != "")
                    { goto ExitSub; }

                }//if nCount == 0
            }
            catch (System.Exception theException)
            {
                sReturnMessage = theException.Message + "\r\n"+ theException.StackTrace;
            }
        ExitSub:
            if (dt != null)
            {
                dt.Clear();
                dt.Dispose();
                dt = null;
            }
            // This cleanup runs on every path, including exits taken before the connection was
            // opened, when cn is still null.
            SQLDBUtils.CloseDBConnection(ref cn, true);
            if (sReturnMessage != "")
                sReturnMessage = sReturnMessage + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            return sReturnMessage;
        }//InitializeDistanceDB


        /// <summary>
        /// Reads three numeric settings from the run's InputForDCRun.txt, which holds a header
        /// section followed by a table whose second and third lines contain column names and
        /// values. A setting missing from the table stays 0, and several layouts that don't match
        /// return "" with all three settings at 0.
        /// </summary>
        public static string GetDCRunInputsForWhatIf(string sDCRName, out float fNormalizationThreshold, out float fAbsoluteTolerance, out float fRelativeTolerance)
        {
            string sReturnMessage = "";
            string sFileFullName;
            bool bFileContentCouldHaveAnOldFormat = true;
            string[] sLines;
            string sFileContent = "";
            string sTmp;
            // Sections are separated by a blank line followed by "Table-"; the first section is
            // the header and the second is the table.
            string[] sss = new string[] { "\r\n\r\nTable-" };
            int j;
            string[] ss, ss1, ss2;

// Set default values
            fNormalizationThreshold = 0;
            fAbsoluteTolerance = 0;
            fRelativeTolerance = 0;

            try
            {
                sFileFullName = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName, "InputForDCRun.txt");
                if (!File.Exists(sFileFullName))
                {
                    sReturnMessage = String.Format(Resources.DataConditioningRunInputFileDoesNotExist, sFileFullName);
                    goto ExitSub;
                }
                if (!FileFolderUtils.GetFileContent(sFileFullName, out sTmp))
                {
                    sReturnMessage = String.Format(Resources.FailedToGetTheContentOfDataConditioningRunInputFile, sFileFullName);
                    goto ExitSub;
                }
                if (sTmp.Length == 0)
                {
                    sReturnMessage = String.Format(Resources.TheContentOfDataConditioningRunInputFileIsEmpty, sFileFullName);
                    goto ExitSub;
                }

                ss = sTmp.Split(sss, StringSplitOptions.RemoveEmptyEntries);
                if (ss[0] .Length ==0)
                { sReturnMessage = Resources.FileHeaderCannotBeBlank; goto ExitSub; }

                string sProjectName, sUser, tmsTimeStamp;
                sReturnMessage = StringUtils.ParseHeader(ss[0], out sProjectName, out sUser, out tmsTimeStamp, out bFileContentCouldHaveAnOldFormat);
                if (sReturnMessage != "")
                    goto ExitSub;

                // Only the second section is read and any later ones are ignored; a file with a
                // single section throws at this index, and the catch reports it.
                sFileContent = ss[1];

                if (string.IsNullOrEmpty(sFileContent))
                {
                    sReturnMessage = Resources.FileContentIsBlank;
                    goto ExitSub;
                }
                // Empty lines are dropped and exactly three must remain, the first of which is not
                // read; any other count returns "" with the default values.
                sLines = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                if (sLines == null || sLines.Length == 0 || sLines.Length != 3) { goto ExitSub; }

                ss1 = sLines[1].Split(';');
                ss2 = sLines[2].Split(';');

                // The names line and the values line must have the same number of fields; when
                // they differ, the method also returns "" with the default values.
                if (ss1 == null || ss2 == null || ss1.Length != ss2.Length)
                { sReturnMessage = ""; goto ExitSub; }

                // Column names are matched including their double quotes. A names line
                // "\"AbsoluteTolerance\";\"RelativeTolerance\"" with values "0.5;2" sets 0.5 and
                // 2. The values are parsed with the current culture, not the en-US culture used
                // for tag values.
                j = ss1.ToList().IndexOf("\"NormalizationThreshold\"");
                if (j > -1)
                { fNormalizationThreshold = float.Parse(ss2[j]); }

                j = ss1.ToList().IndexOf("\"AbsoluteTolerance\"");
                if (j > -1)
                { fAbsoluteTolerance = float.Parse(ss2[j]); }


                j = ss1.ToList().IndexOf("\"RelativeTolerance\"");
                if (j > -1)
                { fRelativeTolerance = float.Parse(ss2[j]); }

            }//try
            catch (System.Exception theException)
            {
                sReturnMessage = theException.Message + "\r\n" + theException.StackTrace;
            }
        ExitSub:
            if (sReturnMessage.Length > 0)
                sReturnMessage = sReturnMessage + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            return sReturnMessage;
        }
    }//class ConfigDLLAppContent

}//AOLConfigDLL

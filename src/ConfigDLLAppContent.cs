/*
 * Reads and writes the text files that carry conditioned-data runs and model runs under the
 * project folder. Two static readers load per-tag and per-timestamp files from
 * ConditionedData/<run>. Two dump methods run a fixed sequence through the config object: they
 * generate command batches and execute each one, fill and prune text tables, export them into a
 * time-stamped work folder, take a whole dump of that folder and write it as one file. The
 * GetModelRunInputs overloads read such a model-run file back, either raw or split into header and
 * tables. Every method returns an error string, empty on success, and ends at a shared label that
 * appends the reflected type name and method signature to any non-empty message.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AOLLocalization;
using AOLUtils;
using AOLServiceDLL;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent: ClientAppContent
    {
        /// <summary>
        /// Builds a map from each requested tag name to its timestamped rows. For each tag it reads
        /// ConditionedByTagNames/&lt;sanitized name&gt;.txt and keeps only lines with exactly four
        /// semicolon-separated fields whose first field parses as a DateTime. The value kept is
        /// fields 1 to 3 rejoined with ';' plus "\r\n". For example, a line "t;1.5;0;1" where t
        /// parses gives the key t and the value "1.5;0;1\r\n". Tags whose file content is empty get
        /// no entry.
        /// </summary>
        public static string GetDCRunTagsInfo(string sDCRName, List<string> lstDCRTagsName, out Dictionary<string, Dictionary<DateTime, string>> dicDCRTagsInfo)
        {
            string sRet = String.Empty;

            List<string> infoFileLines = null;
            string sDCRTagsInfo_File = String.Empty;
            string sDCRTagsInfo = String.Empty;
            string sDCRTagName_For_FileName = String.Empty;

            // The out dictionary is created before the try, so callers get a non-null map even
            // after an early exit or an exception. It may hold partial results when an error
            // string is returned.
            dicDCRTagsInfo = new Dictionary<string, Dictionary<DateTime, string>>();
            try
            {
                // An empty run name or an empty tag list is not an error: the method returns ""
                // with an empty map. A null list throws on Count, and the catch turns that into
                // the returned message.
                if (String.IsNullOrEmpty(sDCRName) == true || (lstDCRTagsName.Count == 0))
                    goto LABEL_END_OF_TRY;

                // Resolves to ProjectPath/ConditionedData/<sDCRName>. A missing folder is reported
                // with the localized FolderDoesNotExist text rather than created.
                string sCDByTagNameDir = Path.Combine(Path.Combine(AppContentBase.ProjectPath, "ConditionedData"), sDCRName);
                if (!Directory.Exists(sCDByTagNameDir))
                {
                    sRet = System.String.Format(AOLLocalization.Properties.Resources.FolderDoesNotExist, sCDByTagNameDir);
                    goto LABEL_END_OF_TRY;
                }

                // The per-tag files sit one level deeper, in ConditionedByTagNames. Its absence is
                // reported the same way.
                string sCDByTagNameDir2 = Path.Combine(sCDByTagNameDir, "ConditionedByTagNames");
                if (!Directory.Exists(sCDByTagNameDir2))
                {
                    sRet = System.String.Format(AOLLocalization.Properties.Resources.FolderDoesNotExist, sCDByTagNameDir2);
                    goto LABEL_END_OF_TRY;
                }

                foreach (string sDCSTag in lstDCRTagsName)
                {
                    sDCRTagsInfo = String.Empty;
                    // The tag is copied because HandleSpecialChaInFileName rewrites its argument
                    // by ref. Only the copy names the file, and the untouched tag stays the
                    // dictionary key. A non-empty result from it ends the whole loop, not just
                    // this tag.
                    sDCRTagName_For_FileName = sDCSTag;
                    sRet = FileNames.HandleSpecialChaInFileName(ref sDCRTagName_For_FileName);
                    if (sRet != "")
                        goto LABEL_END_OF_TRY;

                    sDCRTagsInfo_File = Path.Combine(sCDByTagNameDir2, sDCRTagName_For_FileName + ".txt");
                    // The message returned by GetFileContent is not looked at here. Only the
                    // content decides the next step, and an empty content skips the tag.
                    FileFolderUtils.GetFileContent(out sDCRTagsInfo, sDCRTagsInfo_File);
                    if (sDCRTagsInfo.Length == 0)
                        continue;

                    // The inner map is created only for tags with content. If a tag appears twice
                    // in the list, the second pass reuses the same inner map.
                    if (dicDCRTagsInfo.ContainsKey(sDCSTag) == false)
                        dicDCRTagsInfo.Add(sDCSTag, new Dictionary<DateTime, string>());

                    // Splitting on '\r' and '\n' as separate characters leaves an empty string
                    // between them on CRLF endings. Such blanks fail the four-field test below and
                    // are dropped.
                    infoFileLines = sDCRTagsInfo.Split("\r\n".ToCharArray()).ToList();
                    foreach (string sLine in infoFileLines)
                    {
                        string[] arrDataValues = sLine.Split(AOLConstants.CharArraySemicolon);
                        // Lines with more or fewer than four fields are ignored. DateTime.TryParse
                        // reads the first field with the current culture.
                        if (arrDataValues.Count() == 4 && DateTime.TryParse(arrDataValues[0], out DateTime dt) == true)
                        {
                            // When a timestamp repeats, within one file or across a duplicated
                            // tag, the first row read is kept and later ones are discarded.
                            if (dicDCRTagsInfo[sDCSTag].ContainsKey(dt) == false)
                                dicDCRTagsInfo[sDCSTag].Add(dt, arrDataValues[1] + ";" + arrDataValues[2] + ";" + arrDataValues[3] + "\r\n");
                        }
                    }
                }
            }
            catch (System.Exception xe)
            {
                // The exception text and stack trace become the return value. Whatever was added
                // to the map before the throw stays in it.
                sRet = xe.Message + System.Environment.NewLine + xe.StackTrace;
            }
        // All exits converge here. A non-empty message gains a "Routine=" line naming the
        // reflected type and the method signature, so nested calls can be traced.
        LABEL_END_OF_TRY:
            if (sRet.Length > 0)
                sRet = sRet + System.Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }//GetDCRunTagsInfo

        /// <summary>
        /// Reads one file,
        /// ConditionedData/&lt;run&gt;/ConditionedByTimeStamps/&lt;sTimestamp_DatasetName&gt;.txt,
        /// and returns its whole content as the single element of the list. The list therefore
        /// holds zero or one item. Empty arguments return "" with an empty list.
        /// </summary>
        public static string GetDCRunTagsByTimestamp(string sDCRName, string sTimestamp_DatasetName, out List<string> lstDCRTagsInfo)
        {
            string sRet = String.Empty;

            string sDCRTagsInfo_File = String.Empty;

            lstDCRTagsInfo = new List<string>();
            try
            {
                if (String.IsNullOrEmpty(sDCRName) == true || String.IsNullOrEmpty(sTimestamp_DatasetName) == true)
                    goto LABEL_END_OF_TRY;

                string sCDByTimestampDir = Path.Combine(Path.Combine(AppContentBase.ProjectPath, "ConditionedData"), sDCRName);
                if (!Directory.Exists(sCDByTimestampDir))
                {
                    sRet = System.String.Format(AOLLocalization.Properties.Resources.FolderDoesNotExist, sCDByTimestampDir);
                    goto LABEL_END_OF_TRY;
                }

                string sCDByTimestampDir2 = Path.Combine(sCDByTimestampDir, "ConditionedByTimeStamps");
                if (!Directory.Exists(sCDByTimestampDir2))
                {
                    sRet = System.String.Format(AOLLocalization.Properties.Resources.FolderDoesNotExist, sCDByTimestampDir2);
                    goto LABEL_END_OF_TRY;
                }

                sDCRTagsInfo_File = Path.Combine(sCDByTimestampDir2, sTimestamp_DatasetName + ".txt");
                // Unlike the per-tag reader, a failed read here is returned as the error and
                // nothing is added. A successful read of an empty file still adds one empty
                // string.
                sRet = FileFolderUtils.GetFileContent(out string sDCRTagsInfo, sDCRTagsInfo_File);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;

                lstDCRTagsInfo.Add(sDCRTagsInfo);
            }
            catch (System.Exception xe)
            {
                sRet = xe.Message + System.Environment.NewLine + xe.StackTrace;
            }
        LABEL_END_OF_TRY:
            if (sRet.Length > 0)
                sRet = sRet + System.Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }//GetDCRunTagsByTimestamp

        /// <summary>
        /// Prepares and writes ConditionedData/&lt;sDCRName&gt;/InputForDCRun.txt. It brings tags
        /// and sections up to date, then fills text tables through six generate-and-execute command
        /// batches and converts formulas. Next it prunes those tables down to lstTagname and the
        /// TIDs in dicTIDDirectlyIncluded. Finally it exports the tables into a work folder and
        /// writes a whole dump of that folder. The first non-empty result at any step aborts the
        /// rest, and nothing here undoes batches that already ran.
        /// </summary>
        private string DumpInputForDCRun(IAOLConfig xConfigObj, string sDCRName, List<string> lstTagname, Dictionary<int, bool> dicTIDDirectlyIncluded)
        {
            string sRet = String.Empty;

            string[] arrTagsInputFields = null;
            string[] arrSetupInputFields = null;
            string[] arrCommands = null;
            List<string> lstCommands = new List<string>();
            string sPreWorkDir, sSQL, sIn;
            List<string> lstSetupInputFields = null;
            List<string> lstTagsInputFields = null;
            string sContent, sCD, sCD2;
            List<string> lstIDs = null;
            DataTable rsTmp = null;
            Dictionary<string, string> theTableField2Name = null, theTableField2Sign = null;
            try
            {
                // The work-folder name is computed once and passed to both TextTables2Files and
                // GetWholeDump, so the dump reads exactly the folder the export wrote.
                sPreWorkDir = "WorkDir" + AOLTime.TimeAsFileFolderNameSuffix();
                sRet = CompleteTagUpdate(xConfigObj, Pw);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                //2018-06-02 added to purify sections before dump
                sRet = GetWholeTable(xConfigObj, "Sections");
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                // Sections are loaded before this clean-up so it works on current rows. They are
                // reloaded below only when the clean-up reports a change.
                sRet = CleanDanglingTagReferenceInSections(xConfigObj, TheProjInfo.theTagGroup, TheProjInfo.theSectionsGroup, out bool bSectionChanged);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                if (bSectionChanged == true)
                {
                    sRet = GetWholeTable(xConfigObj, "Sections");
                    if (sRet != "")
                        goto LABEL_END_OF_TRY;
                }

                // The setup and tags field lists are fetched once. They are reused by the transfer
                // batches and later turned into the name maps passed to TextTables2Files.
                sRet = AOLSystemHelper.GetSetupFieldsForDCRunInput(out lstSetupInputFields);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                arrSetupInputFields = lstSetupInputFields.ToArray();

                sRet = AOLSystemHelper.GetTagsFieldsForDCRunInput(out lstTagsInputFields);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                arrTagsInputFields = lstTagsInputFields.ToArray();

                // Each batch follows the same pattern: an AOLSystemHelper call builds arrCommands,
                // then ExecuteCommands runs them with Pw. arrCommands is overwritten by every
                // generator, so each execute runs only the batch just built.
                sRet = AOLSystemHelper.CommandsForTransferNonDecimalDataToTextTables(false, VersionHelper.BuildNumberInt, ProjectExportTypeEnum.Cd, xConfigObj, null,
                                arrSetupInputFields, null, arrTagsInputFields, null, null, null, null, null, null, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = AOLSystemHelper.CommandsForTransferPlantDataNonDecimalDataToTextTables(VersionHelper.InternalVersionInFloat, false, VersionHelper.BuildNumberInt, ProjectExportTypeEnum.Cd,
                                null, null, null, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = AOLSystemHelper.CommandsForFillFKeyFields(false, VersionHelper.InternalVersionInFloat, VersionHelper.BuildNumberInt, ProjectExportTypeEnum.Project, xConfigObj, null,
                                null, null, null, null, null, null, null, null, null, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                
                sRet = AOLSystemHelper.CommandsForFillFKeyFieldsForPlantDataTables(VersionHelper.InternalVersionInFloat, ProjectExportTypeEnum.Cd, VersionHelper.BuildNumberInt, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = AOLSystemHelper.CommandsForTransferDecimalDataToTextTables(false, ProjectExportTypeEnum.Cd, xConfigObj, null,
                                 arrSetupInputFields, null, arrTagsInputFields, null, null, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = AOLSystemHelper.CommandsForTransferPlantDataDecimalDataToTextTables(VersionHelper.InternalVersionInFloat, false, VersionHelper.BuildNumberInt, ProjectExportTypeEnum.Cd,
                                null, null, null, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                // Runs after all six batches, with empty filters and null arguments.
                sRet = FormulaI2SInTextTable(xConfigObj, null, "", "", "", null, null);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                //Remove unreferenced tags from textTags
                lstIDs = new List<string>();
                // Each tag name is wrapped in single quotes, with embedded quotes doubled and null
                // treated as "". For example, tags T1 and A'1 give "DELETE FROM textTags WHERE NOT
                // TagName IN ('T1', 'A''1')".
                for (int i = 0; i < lstTagname.Count; i++)
                {
                    lstIDs.Add("'" + (lstTagname[i] ?? "").Replace("'", "''") + "'");
                }
                // With no tag names the delete is skipped and textTags is left whole.
                if (lstIDs.Count > 0)
                {
                    lstCommands.Clear();
                    lstCommands.Add("DELETE FROM textTags WHERE NOT TagName IN (" + String.Join(", ", lstIDs) + ")");
                    sRet = xConfigObj.ExecuteCommands(Pw, lstCommands.ToArray());
                    if (sRet.Length > 0)
                        goto LABEL_END_OF_TRY;
                }

                //Remove unnecessary slices from textBadDataSliceTags
                if (dicTIDDirectlyIncluded.Count > 0)
                {
                    lstIDs.Clear();
                    foreach (int iTID in dicTIDDirectlyIncluded.Keys)
                    {
                        lstIDs.Add(iTID.ToString());
                    }
                    sIn = String.Join(", ", lstIDs);
                    lstCommands.Clear();
                    lstCommands.Add("DELETE FROM textBadDataSliceTags WHERE NOT TID2 IN (" + sIn + ")");
                    sRet = xConfigObj.ExecuteCommands(Pw, lstCommands.ToArray());
                    if (sRet.Length > 0)
                        goto LABEL_END_OF_TRY;

                    sSQL = "SELECT COUNT(*) As MyCount FROM textBadDataSliceTags WHERE NOT TID2 IN (" + sIn + ")";
                    sRet = xConfigObj.ChangeAndConfirm(Pw, "", sSQL, 0);
                    if (sRet != "")
                        goto LABEL_END_OF_TRY;
                }
                //Remove unnecessary slices from textBadDataSlices
                sSQL = "SELECT DISTINCT SliceID2 FROM textBadDataSliceTags";
                sRet = xConfigObj.GetCliRS(Pw, sSQL, out rsTmp);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                if (rsTmp.Rows.Count > 0)
                {
                    lstIDs.Clear();
                    foreach (DataRow aRow in rsTmp.Rows)
                    {
                        // The cast requires SliceID2 to come back as int. Any other type throws
                        // and ends in the catch.
                        lstIDs.Add(((int)aRow["SliceID2"]).ToString());
                    }
                    sIn = String.Join(", ", lstIDs);
                    lstCommands.Clear();
                    lstCommands.Add("DELETE FROM textBadDataSlices WHERE NOT AutoID IN (" + sIn + ")");
                    sRet = xConfigObj.ExecuteCommands(Pw, lstCommands.ToArray());
                    if (sRet.Length > 0)
                        goto LABEL_END_OF_TRY;

                    sSQL = "SELECT COUNT(*) As MyCount FROM textBadDataSlices WHERE NOT AutoID IN (" + sIn + ")";
                    sRet = xConfigObj.ChangeAndConfirm(Pw, "", sSQL, 0);
                    if (sRet != "")
                        goto LABEL_END_OF_TRY;
                }
                // Disposing here and setting the variable to null keeps the exit block from
                // disposing the same table a second time.
                if (rsTmp != null)
                {
                    rsTmp.Clear();
                    rsTmp.Dispose();
                    rsTmp = null;
                }

                // Applies the same TID-based and pattern-based pruning to the two pattern text
                // tables, one table per call.
                sRet = RemoveRecordsIfReferencedIDsDeleted(xConfigObj, dicTIDDirectlyIncluded, "textPatternTags");
                if (sRet != "")
                    goto LABEL_END_OF_TRY;

                sRet = RemoveRecordsIfReferencedIDsDeleted(xConfigObj, dicTIDDirectlyIncluded, "textPatternMatchs");
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
        
                // The field arrays become maps. They are passed in the setup-name and tags-sign
                // positions of TextTables2Files, with every other map left null.
                sRet = ArrayUtils.Array2Dictionary(arrSetupInputFields, out theTableField2Name);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                sRet = ArrayUtils.Array2Dictionary(arrTagsInputFields, out theTableField2Sign);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;

                // Exports the pruned text tables into sPreWorkDir with a semicolon delimiter and
                // no row conditions.
                sRet = TextTables2Files(ProjectExportTypeEnum.Cd, VersionHelper.BuildNumberInt, xConfigObj, VersionHelper.InternalVersionInFloat, null, Pw, "", "", sPreWorkDir,
                    theTableField2Name, null, theTableField2Sign, null, null, null, null, null, null, null, null, AOLConstants.StringSemicolon, "", "");
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                // The list of config tables to dump comes from AOLSystemHelper. It is passed by
                // ref, so GetWholeDump may change it.
                sRet = AOLSystemHelper.GetConfigTablesForDumpDCRunInput(out string[] arrTablesToBeDumped);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;

                sRet = xConfigObj.GetWholeDump(Pw, sPreWorkDir, ref arrTablesToBeDumped, AOLConstants.StringSemicolon, out sContent);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                // Unlike the readers, which report a missing folder, this path is created when
                // absent.
                sCD = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName);
                if (!Directory.Exists(sCD))
                    Directory.CreateDirectory(sCD);
                sCD2 = Path.Combine(sCD, "InputForDCRun.txt");
                // The result of PutFileContent becomes the method's result directly.
                sRet = FileFolderUtils.PutFileContent(sCD2, sContent);
            }

            catch (System.Exception xe)
            {
                sRet = xe.Message + System.Environment.NewLine + xe.StackTrace;
            }
        // The table is disposed on every path that reaches the label, whether success or error.
        LABEL_END_OF_TRY:
            if (rsTmp != null)
            {
                rsTmp.Clear();
                rsTmp.Dispose();
                rsTmp = null;
            }
            if (sRet.Length > 0)
                sRet = sRet + System.Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }//DumpInputForDCRun

        /// <summary>
        /// Prunes one text table in two passes. The first deletes rows whose TID2 is not among the
        /// included TIDs, and it is skipped when that map is null or empty. The second reads the
        /// distinct PatternID2 values of the same table and deletes rows outside that set. After
        /// each delete, the condition is recounted through ChangeAndConfirm with 0.
        /// </summary>
        private string RemoveRecordsIfReferencedIDsDeleted(IAOLConfig xConfigObj, Dictionary<int, bool> dicTIDDirectlyIncluded, string sTxtTableName)
        {
            string sResult = "";

            List<string> lstSlocIDs = new List<string>();
            List<string> oSQLCommands = new List<string>();
            string sTIDs = "";
            string sSQL = "";
            string sSelect = "";
            DataTable theTableContent = null;
            string sIDs = "";

            try
            {
                // A null config object returns "" without touching any table.
                if (xConfigObj == null)
                    goto LABEL_END_OF_TRY;

                if (dicTIDDirectlyIncluded != null && dicTIDDirectlyIncluded.Count > 0)
                {
                    //Remove records of unreferenced tags
                    lstSlocIDs.Clear();
                    foreach (int iTID in dicTIDDirectlyIncluded.Keys)
                    {
                        lstSlocIDs.Add(iTID.ToString());
                    }
                    // For example, TIDs 4 and 9 give "DELETE FROM textPatternTags WHERE NOT TID2
                    // IN (4, 9)" when called for textPatternTags.
                    sTIDs = String.Join(", ", lstSlocIDs);
                    oSQLCommands.Clear();
                    oSQLCommands.Add("DELETE FROM " + sTxtTableName + " WHERE NOT TID2 IN (" + sTIDs + ")");
                    sResult = xConfigObj.ExecuteCommands(Pw, oSQLCommands.ToArray());
                    if (sResult.Length > 0)
                        goto LABEL_END_OF_TRY;

                    sSQL = "SELECT COUNT(*) As MyCount FROM " + sTxtTableName + " WHERE NOT TID2 IN (" + sTIDs + ")";
                    sResult = xConfigObj.ChangeAndConfirm(Pw, "", sSQL, 0);
                    if (sResult != "")
                        goto LABEL_END_OF_TRY;
                }

                //Remove records whose patterns are not referenced
                sSelect = "SELECT DISTINCT PatternID2 FROM " + sTxtTableName;
                // The IDs are read from the same table after the TID delete above. The cast below
                // requires PatternID2 to come back as int.
                sResult = xConfigObj.GetCliRS(Pw, sSelect, out theTableContent);
                if (sResult != "")
                    goto LABEL_END_OF_TRY;
                if (theTableContent.Rows.Count > 0)
                {
                    lstSlocIDs.Clear();
                    foreach (DataRow aRow in theTableContent.Rows)
                    {
                        lstSlocIDs.Add(((int)aRow["PatternID2"]).ToString());
                    }
                    sIDs = String.Join(", ", lstSlocIDs);
                    oSQLCommands.Clear();
                    oSQLCommands.Add("DELETE FROM " + sTxtTableName + " WHERE NOT PatternID2 IN (" + sIDs + ")");
                    sResult = xConfigObj.ExecuteCommands(Pw, oSQLCommands.ToArray());
                    if (sResult.Length > 0)
                        goto LABEL_END_OF_TRY;

                    sSQL = "SELECT COUNT(*) As MyCount FROM " + sTxtTableName + " WHERE NOT PatternID2 IN (" + sIDs + ")";
                    sResult = xConfigObj.ChangeAndConfirm(Pw, "", sSQL, 0);
                    if (sResult != "")
                        goto LABEL_END_OF_TRY;
                }
            }
            catch (System.Exception xe)
            {
                sResult = xe.Message + System.Environment.NewLine + xe.StackTrace;
            }
        LABEL_END_OF_TRY:
            if (theTableContent != null)
            {
                theTableContent.Clear();
                theTableContent.Dispose();
                theTableContent = null;
            }

            if (sResult.Length > 0)
                sResult = sResult + System.Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }//RemoveRecordsIfReferencedIDsDeleted

        /// <summary>
        /// Writes ModelRunInputs/&lt;sModelRunInputName&gt;.txt for one model. It clears five group
        /// caches and resets config timestamps to -1. It then completes pending variable updates
        /// and fills text tables through three batches: non-decimal data, foreign keys, then
        /// decimal data. The export is filtered to sModelName, and to MV or CV variables when
        /// iVarType asks for one of them. The dump of the work folder becomes the file.
        /// </summary>
        public string DumpInputForModelRun(IAOLConfig xConfigObj, string sModelRunInputName, string sModelName, Int16 iVarType)
        {
            string sRet = "";
            string[] arrModelssFields = null;
            string[] arrVariablesFields = null;
            string[] arrUnitsTypesFields = null;
            string[] arrUnitsFields = null;
            string[] arrCommands = null;
            List<string> lstModelssFields = null;
            List<string> lstVariablesFields = null;
            List<string> lstUnitsTypesFields = null;
            List<string> lstUnitsFields = null;
            string sPreWorkDir;
            string sContent;
            string[] arrTablesToBeDumped = null;
            string sCondition_TableModelss;
            string sCondition_TableVariables;
            Dictionary<string, string> theModelssTableField2Name = null;
            Dictionary<string, string> theVariablesTableField2Name = null;
            Dictionary<string, string> theUnitsTypesTableField2Name = null;
            Dictionary<string, string> theUnitsTableField2Name = null;

            try
            {
                // Timestamp keys reset to -1 together with the index lists below, alongside the
                // group cache clears.
                List<string> lstCKs = new List<string> { "TAG_ADDED", "SECTIONS", "MODEL_ADDED", "VARIABLE_ADDED", "UNITS" };
                TheProjInfo.theTagGroup.ClearCache();
                TheProjInfo.theSectionsGroup.ClearCache();
                TheProjInfo.theModelGroup.ClearCache();
                TheProjInfo.theVarGroup.ClearCache();
                TheProjInfo.theUnitsGroup.ClearCache();
                // Each index in the tags, models and variables index arrays has its client
                // timestamp set to -1 before any data is read.
                foreach (Int16 iCfgTimeStampIndex in AOLSystemHelper.m_arrTagsCfgTimeStampIndex)
                    AOLSystemHelper.SetCfgClientTimeStampByIndex(iCfgTimeStampIndex, -1);
                foreach (Int16 iCfgTimeStampIndex in AOLSystemHelper.m_arrModelsCfgTimeStampIndex)
                    AOLSystemHelper.SetCfgClientTimeStampByIndex(iCfgTimeStampIndex, -1);
                foreach (Int16 iCfgTimeStampIndex in AOLSystemHelper.m_arrVariablesCfgTimeStampIndex)
                    AOLSystemHelper.SetCfgClientTimeStampByIndex(iCfgTimeStampIndex, -1);
                AOLSystemHelper.SetCfgClientTimeStampByKeyList(lstCKs, -1);

                sPreWorkDir = "WorkDir" + AOLTime.TimeAsFileFolderNameSuffix();
                sRet = CompleteVariableUpdate(xConfigObj, Pw);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                // All four field lists must load before any batch runs. They serve both command
                // generation and the name maps.
                sRet = AOLSystemHelper.GetModelsFieldsForModelRunInput(out lstModelssFields);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                arrModelssFields = lstModelssFields.ToArray();

                sRet = AOLSystemHelper.GetVariablesFieldsForModelRunInput(out lstVariablesFields);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                arrVariablesFields = lstVariablesFields.ToArray();

                sRet = AOLSystemHelper.GetUnitsTypesFieldsForModelRunInput(out lstUnitsTypesFields);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                arrUnitsTypesFields = lstUnitsTypesFields.ToArray();

                sRet = AOLSystemHelper.GetUnitsFieldsForModelRunInput(out lstUnitsFields);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                arrUnitsFields = lstUnitsFields.ToArray();

                sRet = AOLSystemHelper.CommandsForTransferNonDecimalDataToTextTables(false, VersionHelper.BuildNumberInt, ProjectExportTypeEnum.ModelRun, xConfigObj, null,
                                arrModelssFields, null, arrVariablesFields, arrUnitsTypesFields, arrUnitsFields, null, null, null, null, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = AOLSystemHelper.CommandsForFillFKeyFields(false, VersionHelper.InternalVersionInFloat, VersionHelper.BuildNumberInt, ProjectExportTypeEnum.Project, xConfigObj, null,
                                null, null, null, null, null, null, null, null, null, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = AOLSystemHelper.CommandsForTransferDecimalDataToTextTables(false, ProjectExportTypeEnum.ModelRun, xConfigObj, null,
                                null, null, arrVariablesFields, arrUnitsTypesFields, arrUnitsFields, null, out arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;
                sRet = xConfigObj.ExecuteCommands(Pw, arrCommands);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = ArrayUtils.Array2Dictionary(arrModelssFields, out theModelssTableField2Name);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                sRet = ArrayUtils.Array2Dictionary(arrVariablesFields, out theVariablesTableField2Name);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                sRet = ArrayUtils.Array2Dictionary(arrUnitsTypesFields, out theUnitsTypesTableField2Name);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;
                sRet = ArrayUtils.Array2Dictionary(arrUnitsFields, out theUnitsTableField2Name);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;

                // The conditions use '' as quote marks, and each quote in the name becomes four,
                // so the text stays balanced after one level of quote doubling is undone. For
                // example, model M'1 gives " WHERE ModelName=''M''''1''". A null name becomes "".
                string sModelNameInCondition = (sModelName ?? "").Replace("'", "''''");
                sCondition_TableModelss = " WHERE ModelName=''" + sModelNameInCondition + "''";
                // Only MV or CV adds a VariableType test. Any other iVarType exports every
                // variable whose MID matches the model.
                if (iVarType == (Int16)MVType.MV || iVarType == (Int16)MVType.CV)
                    sCondition_TableVariables = " WHERE [MID]=''" + sModelNameInCondition + "'' AND [VariableType] = " + iVarType;
                else
                    sCondition_TableVariables = " WHERE [MID]=''" + sModelNameInCondition + "''";
                // Only the models, variables, unit types and units maps are supplied. The two
                // conditions restrict the models and variables tables.
                sRet = TextTables2Files(ProjectExportTypeEnum.ModelRun, VersionHelper.BuildNumberInt, xConfigObj, VersionHelper.InternalVersionInFloat, null, Pw, "", "", sPreWorkDir,
                    null, theModelssTableField2Name, null, theVariablesTableField2Name, theUnitsTypesTableField2Name, theUnitsTableField2Name, null, null, null, null, null,
                    AOLConstants.StringSemicolon, sCondition_TableModelss, sCondition_TableVariables);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                sRet = AOLSystemHelper.GetConfigTablesForDumpModelRunInput(out arrTablesToBeDumped);
                if (sRet != "")
                    goto LABEL_END_OF_TRY;

                sRet = xConfigObj.GetWholeDump(Pw, sPreWorkDir, ref arrTablesToBeDumped, AOLConstants.StringSemicolon, out sContent);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;

                // The shared ModelRunInputs folder is created when absent. Each run input is one
                // .txt file named after sModelRunInputName.
                string sInputsDir = Path.Combine(AppContentBase.ProjectPath, "ModelRunInputs");
                if (!Directory.Exists(sInputsDir))
                    Directory.CreateDirectory(sInputsDir);

                sRet = FileFolderUtils.PutFileContent(Path.Combine(sInputsDir, sModelRunInputName + ".txt"), sContent);
                if (sRet.Length > 0)
                    goto LABEL_END_OF_TRY;                
            }
            catch (System.Exception xe)
            {
                sRet = xe.Message + System.Environment.NewLine + xe.StackTrace;
            }
        LABEL_END_OF_TRY:

            if (sRet.Length > 0)
                sRet = sRet + System.Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sRet;
        }//DumpInputForModelRun

        /// <summary>
        /// Returns the raw text of ModelRunInputs/&lt;sModelRunName&gt;.txt through sFileContent. A
        /// read failure is returned as the error, with the content left "".
        /// </summary>
        public string GetModelRunInputs(IAOLConfig xConfigObj, string sModelRunName, out string sFileContent)
        {
            string sResult = string.Empty;

            string sSaveTo = string.Empty;

            sFileContent = string.Empty;
            try
            {
                // The path is built the same way DumpInputForModelRun builds it, so a name written
                // there can be read back here.
                sSaveTo = Path.Combine(Path.Combine(AppContentBase.ProjectPath, "ModelRunInputs"), sModelRunName + ".txt");
                sResult = FileFolderUtils.GetFileContent(out sFileContent, sSaveTo);
                if (sResult != "")
                    goto LABEL_END_OF_TRY;
            }
            catch (System.Exception xe)
            {
                sResult = xe.Message + System.Environment.NewLine + xe.StackTrace;
            }
        LABEL_END_OF_TRY:

            if (sResult.Length > 0)
                sResult = sResult + System.Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }//GetModelRunInputs
        /// <summary>
        /// Reads ModelRunInputs/&lt;sModelRunName&gt;.txt and splits it into a header and table
        /// pages. The header yields version, delimiter and data-source culture. The table pages are
        /// handed back by their position in the file. Defaults ("" everywhere, "en-US" for culture)
        /// remain in place when any check fails.
        /// </summary>
        public static string GetModelRunInputs(string sModelRunName, 
            out string sVersion, out string sDelimiter, out string sCultureOfDataSource,
            out string sModelssContent, out string sVariablesContent, out string sUnitsTypesContent, out string sUnitsContent)
        {
            string sResult = string.Empty;

            // Split removes the delimiter itself, so each page after the header starts just after
            // "Table-". For example, "H\r\n\r\nTable-A\r\n\r\nTable-B" yields ["H", "A", "B"].
            string[] sDelimiters = { "\r\n\r\nTable-" }; //just to make sure each table begins with "Table-"           
            string sFileContent = string.Empty;
            bool bHasNewVariablesContent = true;
            string strPath;
            sDelimiter = "";
            sVersion = "";
            sCultureOfDataSource = "en-US";
            sModelssContent = "";
            sVariablesContent = "";
            sUnitsTypesContent = "";
            sUnitsContent = "";

            try
            {
                strPath = Path.Combine(Path.Combine(AppContentBase.ProjectPath, "ModelRunInputs"), sModelRunName + ".txt");
                // A missing file, a failed read and an empty file each return their own localized
                // message, built with the path.
                if (!File.Exists(strPath))
                {
                    sResult = String.Format(AOLLocalization.Properties.Resources.ModelRunInputFileDoesNotExist, strPath);
                    goto LABEL_END_OF_TRY;
                }

                if (!FileFolderUtils.GetFileContent(strPath, out sFileContent))
                {
                    sResult = String.Format(AOLLocalization.Properties.Resources.FailedToGetTheContentOfModelRunInputFile, strPath);
                    goto LABEL_END_OF_TRY;
                }
                if (sFileContent.Length == 0)
                {
                    sResult = String.Format(AOLLocalization.Properties.Resources.TheContentOfModelRunInputFileIsEmpty, strPath);
                    goto LABEL_END_OF_TRY;
                }

                // RemoveEmptyEntries drops empty pieces, for example when two delimiters are
                // adjacent, so page positions count only non-empty pages.
                string[] arrPages = sFileContent.Split(sDelimiters, StringSplitOptions.RemoveEmptyEntries);
     
                //1st section is header section
                if (arrPages[0].Length == 0)
                {
                    sResult = AOLLocalization.Properties.Resources.FileHeaderCannotBeBlank;
                    goto LABEL_END_OF_TRY;
                }
                // The first page is handed whole to ParseHeader. A non-empty result from it stops
                // before any table content is assigned.
                sResult = StringUtils.ParseHeader(arrPages[0], out sVersion, out sDelimiter, out sCultureOfDataSource, out bHasNewVariablesContent);
                if (sResult != "")
                    goto LABEL_END_OF_TRY;

                // Five pages mean header, models, variables, unit types and units, in that order.
                if(arrPages.Length == 5)
                {
                    sModelssContent = arrPages[1];

                    sVariablesContent = arrPages[2];

                    sUnitsTypesContent = arrPages[3];

                    sUnitsContent = arrPages[4];
                }
                else
                {
                    // Any other count is read as header, variables, unit types and units, with
                    // models left "". Fewer than four pages throws IndexOutOfRangeException, and
                    // the catch returns that as the message.
                    sVariablesContent = arrPages[1];

                    sUnitsTypesContent = arrPages[2];

                    sUnitsContent = arrPages[3];
                }
            }
            catch (System.Exception xe)
            {
                // The exception text and stack trace are returned. Out values assigned before the
                // throw keep what they received.
                sResult = xe.Message + System.Environment.NewLine + xe.StackTrace;
            }

        LABEL_END_OF_TRY:

            if (sResult.Length > 0)
                sResult = sResult + System.Environment.NewLine + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }//GetModelRunInputs
    }//ConfigDLLAppContent
}//namespace

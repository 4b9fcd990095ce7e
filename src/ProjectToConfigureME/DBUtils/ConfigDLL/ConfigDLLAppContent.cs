/*
 * Builds the in-memory tag model for a data-conditioning (DC) run and manages the per-run folders
 * and dataset list files under the project's "ConditionedData" folder. It also renames or reads
 * CIMIO device names in the configuration database's Tags table, and wraps a few model lookups.
 * Tag loading fills the shared static collections on AppContentBase in a fixed order: tags first,
 * then average/SSD reference checks, then formulas, then CVTB elements. The dataset helpers share
 * AppContentBase.m_hsExistingDatasetName, an upper-cased set of dataset names across all runs,
 * which GetDatasetNameInUse rebuilds and GetDefaultDatasetName extends. Every method returns "" on
 * success or an error text ending in "Routine=Class.Method"; exceptions are caught and turned into
 * that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AOLUtils;
using System.Reflection;
using System.Data;
using AOLLocalization.Properties;
using System.Diagnostics;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Load the tags directly included in the DC run, with their bad data slices, pattern matches, formulas and CVTB elements.
        /// </summary>
        /// <param name="dicTIDDirectlyIncluded"></param>
        /// <returns></returns>
        private string LoadTagsForDCRun(Dictionary<int, bool> dicTIDDirectlyIncluded)
        {
            // The result starts as "" and stays so on success. Any step that sets it non-empty
            // jumps to LabelEnd, where the routine name is appended.
            string ret = "";
            try
            {
                // Every shared tag collection is emptied before it is rebuilt, so a failed load
                // leaves them partly filled rather than holding the previous run's content.
                AppContentBase.m_lstAvgTagTID.Clear();
                AppContentBase.m_lstSSDTagTID.Clear();

                AppContentBase.m_dicTIDTagInSsd.Clear();
                AppContentBase.m_lstTIDOfTagInSsd.Clear();
                AppContentBase.m_dicTagNameUTID.Clear();

                AppContentBase.m_dicTIDFormulaTag.Clear();
                AppContentBase.m_lstFormulaTID.Clear();

                TagGroup theTagGroup = TheProjInfo.theTagGroup;

                TagInSsd theTagInSSD;
                FormulaTag theFormulaTag;
                BadDataSlicesGroup theBadDataSlicesGroup = TheProjInfo.theBadDataSlicesGroup;
                BadDataSliceTagsGroup theBadDataSliceTagsGroup = TheProjInfo.theBadDataSliceTagsGroup;
                PatternMatchsGroup thePatternMatchsGroup = TheProjInfo.thePatternMatchsGroup;
                Dictionary<int, List<int>> dicTIDOverrideTags;
                // dicTIDOverrideTags maps a tag ID to a list of ints. It is consulted only for
                // non-string tags that have an entry, and is passed on to ProcessBadDataSlices.
                ret = theBadDataSliceTagsGroup.CollectInfoForDCRun(out dicTIDOverrideTags);
                if (ret != "")
                {
                    goto LabelEnd;
                }
                
                Dictionary<int, List<Tuple<DateTime, DateTime>>> dicTIDValuesDateTimes;
                // dicTIDValuesDateTimes maps a tag ID to its list of (start, end) DateTime pairs,
                // which is passed on to ProcessMatches for that tag.
                ret = thePatternMatchsGroup.CollectInfoForDCRun(out dicTIDValuesDateTimes);
                if (ret != "")
                {
                    goto LabelEnd;
                }

                List<string> lstTIDOfTagNotLoaded;

                int iTID;
                TagCVTB bufSSD;
                foreach (Tag aTag in theTagGroup.dicTag.Values)
                {
                    iTID = aTag.TID;    //iTID is now the ID from cfg db table "Tags"
                    // Only the key of dicTIDDirectlyIncluded is tested; its bool value has no
                    // effect on whether a tag is loaded.
                    if (!dicTIDDirectlyIncluded.ContainsKey(iTID))
                    {
                        continue;
                    }
                    // Each included tag gets a fresh TagInSsd that copies the Tag's field values
                    // through their typed getters. Flag fields read as ints or shorts become bools
                    // by comparing with zero.
                    theTagInSSD = new TagInSsd();

                    theTagInSSD.Name = aTag.TagName.GetStringValue();
                    theTagInSSD.TID = iTID;
                    // The ID in string form is the key for every dictionary and list filled below.
                    // TID 42, for example, is stored under "42".
                    string sIndex = iTID.ToString(); //index in dictionary    
                    theTagInSSD.TagType = aTag.TagType.GetShortValue();
                    theTagInSSD.Description = aTag.Description.GetStringValue();
                    theTagInSSD.ValueDataType = aTag.ValueDataType.GetShortValue();

                    theTagInSSD.DcsImsUnits = aTag.DcsImsUnits.GetStringValue();
                    theTagInSSD.UnitType = aTag.UnitType_Renamed.GetIntValue();
                    theTagInSSD.SourceUnits = aTag.SourceUnits.GetIntValue();
                    theTagInSSD.OutputToIMD = aTag.OutPutToIMD.GetIntValue() != 0;

                    theTagInSSD.ManualInputValue = aTag.ManualInputValue.GetDoubleValue();
                    theTagInSSD.ManualInputValueString = aTag.ManualInputValueString.GetStringValue();
                    theTagInSSD.Scale = aTag.Scale.GetShortValue();
                    theTagInSSD.LowerPlotScale = aTag.LowerPlotScale.GetDoubleValue();
                    theTagInSSD.UpperPlotScale = aTag.UpperPlotScale.GetDoubleValue();

                    theTagInSSD.CIMIODevice = aTag.CIMIODevice.GetStringValue();
                    theTagInSSD.CIMIOSource = aTag.CIMIOSource.GetStringValue();
                    theTagInSSD.CIMIOUnit = aTag.CIMIOUnit.GetStringValue();
                    theTagInSSD.CIMIOFormat = aTag.CIMIOFormat.GetStringValue();

                    theTagInSSD.ValidationOption = aTag.ValidationOption.GetShortValue() != 0;
                    theTagInSSD.TestValue = aTag.TestValue.GetDoubleValue();
                    theTagInSSD.TestValueChar = aTag.TestValueString.GetStringValue();
                    theTagInSSD.TestValueStatus = aTag.TestValueStatus.GetShortValue();
                    theTagInSSD.DataSource = aTag.DataSource.GetStringValue();
                    theTagInSSD.MeasDelay = aTag.MeasDelay.GetIntValue();

                    theTagInSSD.LowLimit = aTag.LowLimit.GetDoubleValue();
                    theTagInSSD.UpperLimit = aTag.UpperLimit.GetDoubleValue();
                    theTagInSSD.LLimitClampFlag = aTag.LowLimitClampFlag.GetShortValue();
                    theTagInSSD.ULimitClampFlag = aTag.UpperLimitClampFlag.GetShortValue();

                    theTagInSSD.SSTimeSpan = aTag.SSTimeSpan.GetIntValue();
                    theTagInSSD.AveragePeriod = aTag.AveragePeriod.GetIntValue();
                    theTagInSSD.TrendOn = aTag.TrendOn.GetBoolValue();
                    theTagInSSD.SSType = aTag.SSType.GetShortValue();
                    theTagInSSD.SSMethod = aTag.SSMethod.GetShortValue();

                    theTagInSSD.SSTol = aTag.Tolerance.GetDoubleValue();
                    theTagInSSD.SSTrendTol = aTag.TrendTolerance.GetDoubleValue();
                    theTagInSSD.LightFilter = aTag.LightFilter.GetDoubleValue();
                    theTagInSSD.HeavyFilter = aTag.HeavyFilter.GetDoubleValue();
                    theTagInSSD.BadFlagFrozenVal = aTag.BadFlagFrozenValues.GetShortValue();

                    theTagInSSD.SSOutTID = aTag.SSOutputTag.GetIntValue();
                    theTagInSSD.Section = aTag.Section.GetIntValue();
                    theTagInSSD.AvgOutTID = aTag.AverageTag.GetIntValue();
                    theTagInSSD.IfNotGood = aTag.IfNotGood.GetShortValue();
                    theTagInSSD.OverrideTag = aTag.OverrideTag.GetIntValue();
                    theTagInSSD.OverrideValue = aTag.OverrideValue.GetDoubleValue();
                    theTagInSSD.OverrideValueString = aTag.OverrideValueString.GetStringValue();
                    theTagInSSD.IncludeForDCRun = aTag.IncludeForDCRun.GetBoolValue();

                    // Bad data slices and pattern matches are applied only to tags whose value
                    // type is not string, and only when the collected info holds an entry for this
                    // ID.
                    if( theTagInSSD.ValueDataType != (int)eAOLValueType.eTypeString)
                    {
                        if(dicTIDOverrideTags.ContainsKey( iTID))
                        {
                            ret = theTagInSSD.ProcessBadDataSlices(theBadDataSlicesGroup, dicTIDOverrideTags[iTID]);
                            if( ret != "")
                            {
                                goto LabelEnd;
                            }
                        }

                        if(dicTIDValuesDateTimes.ContainsKey(iTID))
                        {
                            ret = theTagInSSD.ProcessMatches( thePatternMatchsGroup, dicTIDValuesDateTimes[iTID]);
                            if( ret != "")
                            {
                                goto LabelEnd;
                            }
                        }
                    }

                    // A formula tag also gets a FormulaTag entry carrying its formula text and its
                    // own name as the calculated tag. ProcessFormula later works from
                    // m_dicTIDFormulaTag and m_lstFormulaTID.
                    if (theTagInSSD.TagType == (int)eAOLTagType.eFormulaTag)
                    {
                        theFormulaTag = new FormulaTag();
                        theFormulaTag.m_Formula = aTag.Formula.GetStringValue();
                        theFormulaTag.m_CalculatedTag = theTagInSSD.Name;
                        theFormulaTag.TID = theTagInSSD.TID;
                        AppContentBase.m_dicTIDFormulaTag.Add(sIndex, theFormulaTag);
                        AppContentBase.m_lstFormulaTID.Add(sIndex);
                    }

                    // A positive SSTimeSpan puts the tag in the SSD list, and a positive
                    // AveragePeriod puts it in the averaging list. A tag can be in both lists or
                    // in neither.
                    if (theTagInSSD.SSTimeSpan > 0)
                    {
                        AppContentBase.m_lstSSDTagTID.Add(sIndex);
                    }

                    if (theTagInSSD.AveragePeriod > 0)
                    {
                        AppContentBase.m_lstAvgTagTID.Add(sIndex);
                    }

                    // This is called only after slices and matches have been processed on the tag.
                    theTagInSSD.SetTreatedAsDCSTag();

                    AppContentBase.m_dicTIDTagInSsd.Add(sIndex, theTagInSSD);
                    AppContentBase.m_lstTIDOfTagInSsd.Add(sIndex);
                    // Names are keyed in upper case, so two included tags whose names differ only
                    // in case make Add throw. The catch then reports that exception as the error.
                    AppContentBase.m_dicTagNameUTID.Add(theTagInSSD.Name.ToUpper(), sIndex);
                }

                // The average/SSD references are checked only after every included tag is loaded,
                // because a reference may point to a tag that appears later in dicTag. Any IDs it
                // reports as not loaded are appended to the message, one per line.
                ret = AppContentBase.CheckAvgSSDReferences(out lstTIDOfTagNotLoaded);
                if (ret != "")
                {
                    if (lstTIDOfTagNotLoaded.Count > 0)
                    {
                        // With two missing IDs "7" and "9", for example, the message becomes the
                        // error text, then "7", then "9", each on a new line.
                        ret = ret + "\r\n" + string.Join("\r\n", lstTIDOfTagNotLoaded);
                    }

                    lstTIDOfTagNotLoaded.Clear();
                    goto LabelEnd;
                }

                // Formulas are processed after the reference check and before the CVTB step. A
                // failure is reported in the same way, with the unloaded IDs appended.
                ret = AppContentBase.ProcessFormula(out lstTIDOfTagNotLoaded);
                if (ret != "")
                {
                    if (lstTIDOfTagNotLoaded.Count > 0)
                    {
                        ret = ret + "\r\n" + string.Join("\r\n", lstTIDOfTagNotLoaded);
                    }

                    lstTIDOfTagNotLoaded.Clear();
                    goto LabelEnd;
                }

                //get the CVTB elements
                AppContentBase.m_lstTagCVTBTID.Clear();
                // One TagCVTB is created per loaded tag. It follows the order of
                // m_lstTIDOfTagInSsd and uses the same string key.
                AppContentBase.m_dicTIDTagCVTB.Clear();
                foreach (string theTIDTagInSsd in AppContentBase.m_lstTIDOfTagInSsd)
                {
                    theTagInSSD = AppContentBase.m_dicTIDTagInSsd[theTIDTagInSsd];
                    bufSSD = new TagCVTB();
                    AppContentBase.m_dicTIDTagCVTB.Add(theTIDTagInSsd, bufSSD);
                    AppContentBase.m_lstTagCVTBTID.Add(theTIDTagInSsd);
                    // The element is registered in the dictionary and list before SetParams fills
                    // it from the TagInSsd. If SetParams throws, the half-set element stays
                    // registered.
                    bufSSD.SetParams(theTagInSSD);
                }

            }
            catch (Exception ex)
            {
                // The exception message and stack trace become the error text, and then control
                // falls through to LabelEnd like the other failures.
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            // The routine suffix is added only to errors, so success always returns exactly "".
            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;
        }

        /// <summary>
        /// Rename a folder under conditioned data folder.
        /// </summary>
        /// <param name="lstDCRunName"></param>
        /// <param name="dicDSetInUseOldNameUNewName"></param>
        /// <param name="sOldDCRName"></param>
        /// <param name="sNewDCRName"></param>
        /// <returns></returns>
        public static string RenameADCRun(List<string> lstDCRunName, ref Dictionary<string, string> dicDSetInUseOldNameUNewName, string sOldDCRName, string sNewDCRName)
        {
            // The method checks both names, checks that the old folder exists and the new one does
            // not, and collects the dataset names in use before it moves anything on disk.
            string ret = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(sOldDCRName))
                {
                    ret = Resources.TheOldDCRNameCannotBeBlank;
                    goto LabelEnd;
                }

                if (string.IsNullOrEmpty(sNewDCRName))
                {
                    ret = Resources.TheNewDCRNameCannotBeBlank;
                    goto LabelEnd;
                }

                // Both run folders are resolved under ProjectPath\ConditionedData, so a run name
                // is used directly as a folder name.
                string sOldDCRFolder = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sOldDCRName);
                if (!Directory.Exists(sOldDCRFolder))
                {
                    ret = string.Format(Resources.FolderDoesNotExist, sOldDCRFolder);
                    goto LabelEnd;
                }

                string sNewDCRFolder = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sNewDCRName);
                if (Directory.Exists(sNewDCRFolder))
                {
                    ret = string.Format(Resources.FolderAlreadyExistsPleaseUseAnotherName, sNewDCRFolder);
                    goto LabelEnd;
                }

                //Following code are to rename conditioned dataset inside conditioned data folder.
                System.Collections.Generic.HashSet<string> hsExistingDatasetName = new System.Collections.Generic.HashSet<string>();
                // GetDatasetNameInUse excludes the old run from the duplicate check. It fills this
                // set only when the old run name is not blank, and that is already guaranteed
                // above.
                System.Collections.Generic.HashSet<string> hsTimestampForDSWithNonDefaultname;

                //Get a collection of existing dataset names
                ret = GetDatasetNameInUse(ref hsExistingDatasetName, sOldDCRName, out hsTimestampForDSWithNonDefaultname);
                // A failure here returns before the folder is moved, so nothing on disk has
                // changed yet.
                if (ret != "")
                {
                    goto LabelEnd;
                }

                try
                {
                    // The folder is moved first, and everything after it works inside the new
                    // folder. An error in a later step returns with the folder already renamed and
                    // the list file not rewritten.
                    Directory.Move(sOldDCRFolder, sNewDCRFolder);
                }
                catch(Exception ex)
                {
                    ret = string.Format(Resources.ErrorEncounteredWhileRenamingDCRunFolderFromOldNameToNewName, sOldDCRFolder, sNewDCRFolder);
                    ret = ret + ex.Message + "\r\n" + ex.StackTrace;
                    goto LabelEnd;
                }

               
                // The run's dataset list file is read from the folder at its new location.
                string sFilePathName = Path.Combine(sNewDCRFolder, "ConditionedDataSetList.txt");
                string sFileContent;
                ret = FileFolderUtils.GetFileContent(out sFileContent, sFilePathName);
                if (ret != "")
                {
                    goto LabelEnd;
                }

                // An empty or whitespace-only list file ends the method with success after the
                // folder move.
                if (string.IsNullOrWhiteSpace(sFileContent))
                {
                    goto LabelEnd;
                }

                // The file is split on the newline separators, keeping empty entries, so the
                // rewritten file keeps its original line layout.
                string[] as1 = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                string[] as2;
                string OldFileName, NewFileName, sNewDatasetName, sExamingDatasetName;
                string sFolderPathName = Path.Combine(sNewDCRFolder, @"ConditionedByTimeStamps");

                // The first three lines are treated as header and left as they are.
                // Whitespace-only lines are also kept unchanged.
                for (int i = 3; i < as1.Length; ++i)
                {
                    if (!string.IsNullOrWhiteSpace(as1[i]))
                    {
                        as2 = as1[i].Split(AOLConstants.CharArraySemicolon);
                        // Each data line must have exactly nine semicolon-separated fields. Field
                        // 0 is the dataset name and field 1 is a timestamp.
                        if (as2.Length != 9)
                        {
                            ret = string.Format(Resources.LineContainsFieldsNotAsExpected, as1[i], as2.Length.ToString(), 9);
                            goto LabelEnd;
                        }

                        // A new default name is built from the new run name and this line's
                        // timestamp, then added to the in-use set so that later lines in the same
                        // file cannot take it. With new run "RunB" and timestamp "T1", the name is
                        // "RunB_T1", or "RunB-1_T1" if that is taken.
                        ret = GetDefaultDatasetName(ref hsExistingDatasetName, sNewDCRName, as2[1], out sNewDatasetName, true);
                        if (ret != "")
                        {
                            goto LabelEnd;
                        }

                        sExamingDatasetName = as2[1];//timestamp can also be used as dataset name
                        // Timestamps recorded for datasets with non-default names skip the file
                        // rename, but the line's name field is still replaced below.
                        if (!hsTimestampForDSWithNonDefaultname.Contains(sExamingDatasetName))
                        {
                            //File name need to be changed
                            OldFileName = Path.Combine(sFolderPathName, sExamingDatasetName + " " + as2[0] + ".txt");
                            // Data files in ConditionedByTimeStamps are named "<timestamp>
                            // <dataset name>.txt", so only the name part after the space changes.
                            NewFileName = Path.Combine(sFolderPathName, sExamingDatasetName + " " + sNewDatasetName + ".txt");
                            sExamingDatasetName = as2[0].ToUpper();
                            // The caller's map is keyed by the upper-cased old dataset name. Only
                            // keys it already holds get the new name; no key is added.
                            if (dicDSetInUseOldNameUNewName.ContainsKey(sExamingDatasetName))
                            {
                                dicDSetInUseOldNameUNewName[sExamingDatasetName] = sNewDatasetName;
                            }

                            try
                            {
                                // If a file move fails, the error is returned at once. Files
                                // already renamed in earlier iterations keep their new names.
                                File.Move(OldFileName, NewFileName);
                            }
                            catch (Exception ex)
                            {
                                ret = string.Format(Resources.ErrorEncounteredWhileRenamingFileTo, OldFileName, NewFileName);
                                ret = ret + ex.Message + "\r\n" + ex.StackTrace;
                                goto LabelEnd;
                            }

                        }

                        // Field 0 gets the new name and the line is rebuilt with semicolons, so
                        // the other eight fields keep their values.
                        as2[0] = sNewDatasetName;
                        as1[i] = string.Join(AOLConstants.StringSemicolon, as2);

                    }
                }

                // The rebuilt lines are joined with CRLF and written back over the same list file
                // in the new folder.
                sFileContent = string.Join("\r\n", as1);
                ret = FileFolderUtils.PutFileContent(sFilePathName, sFileContent);
                if (ret != "")
                {
                    goto LabelEnd;
                }

            }
            catch(Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

            LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;
        }

        /// <summary>
        /// Using timestamps, check whether this hour of data have pass the steady state check.
        /// Update variable sLastGood and sSSAt to "Y" if it has.
        /// </summary>
        /// <param name="sFilePathName"></param>
        /// <returns></returns>
        private string SetLastGoodAndAtSteadyState(string sFilePathName)
        {
            string ret = "";
            try
            {
                string sFileContent;
                // Both trackers start at 9999, which no DateTime Day or Hour can equal, so the
                // first line that passes the filter always counts as a new day.
                int iDay1 = 9999, iHour1 = 9999;
                ret = FileFolderUtils.GetFileContent(out sFileContent, sFilePathName);
                if (ret != "")
                {
                    goto LabelEnd;
                }

                string[] as1 = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                string[] as2;
                int iDay2, iHour2;
                DateTime theTimestamp;

                for (int i = as1.Length - 1; i >= 3; --i)
                {
                    if (!string.IsNullOrEmpty(as1[i]))
                    {
                        as2 = as1[i].Split(AOLConstants.CharArraySemicolon);
                        // As in the list file, every non-empty line must have exactly nine fields.
                        // A line holding only spaces is not empty and fails this check.
                        if (as2.Length != 9)
                        {
                            ret = string.Format(Resources.LineContainsFieldsNotAsExpected, as1[i], as2.Length.ToString(), 9);
                            goto LabelEnd;
                        }
                        else
                        {
                            // A line whose field 2 or field 3 is "N" (in any case) is skipped. It
                            // is neither marked nor used to move the day/hour trackers.
                            if (string.Compare(as2[2], "N", true) == 0 || string.Compare(as2[3], "N", true) == 0)
                            {
                                continue;
                            }

                            // Field 1 holds the timestamp in the conditioned-data file-name
                            // format, and it is parsed back to a DateTime to read its day and
                            // hour.
                            ret = AOLTime.ConditionedDataFileNameToDateTime(as2[1], out theTimestamp);
                            if (ret != "")
                            {
                                goto LabelEnd;
                            }

                            iDay2 = theTimestamp.Day;
                            iHour2 = theTimestamp.Hour;

                            // Only Day and Hour are compared, not month or year. Lines from the
                            // same day number in different months count as the same day.
                            if (iDay1 != iDay2 || iHour1 != iHour2)
                            {
                                // A new day marks both field 5 and field 4 "Y". A new hour on the
                                // same day marks only field 4. For example, surviving lines at
                                // 10:05, 10:45 and 11:10 on one day, walked backward: 11:10 gets
                                // both flags, 10:45 gets field 4, and 10:05 is left alone.
                                if (iDay1 != iDay2)
                                {
                                    //New day set, set the last one before it one at midnight at sLastGood and sSSAt to "Y"
                                    as2[5] = "Y";
                                    // The hour tracker is reset together with the day, so the next
                                    // line in the same day and hour is not marked again.
                                    iDay1 = iDay2;

                                    as2[4] = "Y";
                                    iHour1 = iHour2;
                                }
                                else
                                {
                                    //New hour found, set the last one before it at sSSAt to "Y"
                                    as2[4] = "Y";
                                    iHour1 = iHour2;
                                }
                                // Only lines that were changed are rebuilt. Existing "Y" values
                                // elsewhere are never cleared by this method.
                                as1[i] = string.Join(";", as2);
                            }
                        }
                    }
                }

                // The whole file is written back, header and skipped lines included, with CRLF
                // between lines.
                sFileContent = string.Join("\r\n", as1);
                ret = FileFolderUtils.PutFileContent(sFilePathName, sFileContent);
                if (ret != "")
                {
                    goto LabelEnd;
                }


            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;
        }

        /// <summary>
        /// Delete all dc run files concerning a hypothetical dc run.
        /// </summary>
        /// <returns></returns>
        public static string DeleteDCRunFile(string sName)
        {
            string ret = "";

            try
            {
                // The run folder is resolved under ProjectTopDir\ConditionedData, and a missing
                // folder is returned as an error rather than treated as already deleted.
                string pathName = Path.Combine(Path.Combine(AppContentBase.ProjectTopDir, "ConditionedData"), sName);
                if (!Directory.Exists(pathName))
                {
                    ret = string.Format(Resources.DCRunFolderDoesNotExist, pathName);
                    goto LabelEnd;
                }

                // The result of the folder deletion becomes this method's result.
                ret = FileFolderUtils.DeleteAFolder(pathName);
            }
            catch(Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;

        }

        /// <summary>
        /// Get list of exist dataset name
        /// </summary>
        /// <returns></returns>
        public static string UpdateExistingDatasetNameList()
        {
            string ret = "";

            try
            {
                HashSet<string> timeStampForDSWithNonDefaultname;
                // An empty exclusion name makes every run count, so the shared set is rebuilt from
                // the list files of all DC runs. The timestamp set comes back null and is not
                // used.
                ret = GetDatasetNameInUse(ref AppContentBase.m_hsExistingDatasetName, "", out timeStampForDSWithNonDefaultname);
                if (ret != "")
                {
                    goto LabelEnd;
                }

            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;

        }

        /// <summary>
        /// Get a list of dataset names in all dc run folder.
        /// </summary>
        /// <param name="hsDatasetNameInUseU"></param>
        /// <param name="sDCRunToExclude"></param>
        /// <param name="hsTimestampForDSWithNonDefaultname"></param>
        /// <returns></returns>
        private static string GetDatasetNameInUse(ref HashSet<string> hsDatasetNameInUseU, string sDCRunToExclude, out System.Collections.Generic.HashSet<string> hsTimestampForDSWithNonDefaultname)
        {
            string ret = "";

            List<string> lstDCRun;
            string DataSetListFileContent = string.Empty;
            // The timestamp set stays null unless a run is being excluded, so callers that pass a
            // blank run must not read it.
            hsTimestampForDSWithNonDefaultname = null;

            try
            {
                ret = GetDataConditioningRunNames(out lstDCRun);
                if (ret != "")
                {
                    goto LabelEnd;
                }
                string DCRunFolder = Path.Combine(AppContentBase.ProjectPath, "ConditionedData");
                // The caller's set is cleared before the scan, so it ends up holding only the
                // names found now, in upper case.
                hsDatasetNameInUseU.Clear();
                // The set is created only when there is a run to exclude, since it is filled only
                // while processing that run's lines.
                if (!string.IsNullOrWhiteSpace(sDCRunToExclude))
                {
                    hsTimestampForDSWithNonDefaultname = new HashSet<string>();
                }

                sDCRunToExclude.ToUpper();
                string sExamingDatasetName;
                string[] as1;
                bool bFoundTheDCRunName;
                string[] as2;
                foreach (string theDCRun in lstDCRun)
                {
                    // The exclusion is matched case-insensitively, so "runa" excludes folder
                    // "RunA".
                    bFoundTheDCRunName = theDCRun.Equals(sDCRunToExclude, StringComparison.InvariantCultureIgnoreCase);

                    ret = GetConditiondDatasetList(theDCRun, out DataSetListFileContent);
                    if (ret != "")
                    {
                        goto LabelEnd;
                    }

                    // Every run must have a non-empty dataset list file; a blank one stops the
                    // scan with an error naming the file and the run.
                    if (string.IsNullOrEmpty(DataSetListFileContent))
                    {
                        ret = string.Format(Resources.IsBlankForDCRun, "ConditionedDataSetList.txt", theDCRun);
                        goto LabelEnd;
                    }

                    // Here empty lines are dropped, so the data starts at index 2 instead of the
                    // index 3 used by the routines that split with empty entries kept.
                    as1 = DataSetListFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);

                    if (as1 == null || as1.Length == 0)
                    {
                        goto LabelEnd;
                    }

                    // Field 0 of each line is read without a field-count check. A line with no
                    // semicolon still gives a one-field array, so as2[0] always exists.
                    for (int j = 2; j < as1.Length; ++j)
                    {
                        as2 = as1[j].Split(AOLConstants.CharArraySemicolon, StringSplitOptions.None);
                        sExamingDatasetName = as2[0].ToUpper();
                        // For runs other than the excluded one, a dataset name already in the set
                        // is an error. This keeps names unique across all runs, with case ignored.
                        if (!bFoundTheDCRunName)
                        {
                            if (hsDatasetNameInUseU.Contains(sExamingDatasetName))
                            {
                                ret = string.Format(Resources.RedundantConditionedDatasetNameEncounteredWhileProcessingDCRun, as2[0], theDCRun);
                                goto LabelEnd;
                            }
                            hsDatasetNameInUseU.Add(sExamingDatasetName);
                        }
                        else if (!as2[0].Equals(as2[1], StringComparison.InvariantCultureIgnoreCase))
                        {
                            // In the excluded run, only datasets whose name differs from field 1
                            // are kept as in use, and field 2 of such a line is recorded in the
                            // timestamp set. Default-named datasets of that run are left out so
                            // they can be renamed freely.
                            hsTimestampForDSWithNonDefaultname.Add(as2[2]);
                            hsDatasetNameInUseU.Add(sExamingDatasetName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;
        }

        /// <summary>
        /// Return if dataset name had been added in.
        /// </summary>
        /// <param name="sDatasetName"></param>
        /// <param name="bExistsAlready"></param>
        /// <returns></returns>
        public static string DatasetNameExists( string sDatasetName, out bool bExistsAlready)
        {
            string ret = "";

            bExistsAlready = false;
            try
            {
                // The lookup upper-cases the name to match how the set is filled, so the test
                // ignores case. A null name throws, and the catch returns that as an error with
                // bExistsAlready false.
                bExistsAlready = AppContentBase.m_hsExistingDatasetName.Contains(sDatasetName.ToUpper());
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;

        }

        /// <summary>
        /// Get default dataset name.
        /// </summary>
        /// <param name="sDCRunName"></param>
        /// <param name="sTimestamp"></param>
        /// <param name="sDatasetName"></param>
        /// <param name="bIsAddToTheDatasetNameList"></param>
        /// <returns></returns>
        public static string GetDefaultDatasetName(string sDCRunName, string sTimestamp, out string sDatasetName, bool bIsAddToTheDatasetNameList)
        {
            string ret = "";

            // The out value is set before the try so that it holds the plain "<run>_<timestamp>"
            // name even if the inner call throws.
            sDatasetName = sDCRunName + "_" + sTimestamp;

            try
            {
                // The shared set is passed in, so with bIsAddToTheDatasetNameList true the chosen
                // name is reserved for every later caller.
                ret = GetDefaultDatasetName(ref AppContentBase.m_hsExistingDatasetName, sDCRunName, sTimestamp, out sDatasetName, bIsAddToTheDatasetNameList);
                if (ret != "")
                {
                    goto LabelEnd;
                }

            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;
        }

        /// <summary>
        /// The name starts as "&lt;run&gt;_&lt;timestamp&gt;". While its upper-case form is in the
        /// set, a counter is placed after the run name, starting at 1. With "RunA_T1" and
        /// "RunA-1_T1" taken, the result is "RunA-2_T1".
        /// </summary>
        private static string GetDefaultDatasetName(ref HashSet<string> hsExistingDatasetNameU, string sDCRunName, string sTimestamp, out string sDatasetName, bool bIsAddToTheDatasetNameList)
        {
            string ret = "";

            sDatasetName = sDCRunName + "_" + sTimestamp;
            int iDupIdentifier = 1;

            try
            {
                string sPart1 = sDCRunName;
                while (hsExistingDatasetNameU.Contains(sDatasetName.ToUpper()))
                {
                    sDatasetName = sPart1 + "-" + (iDupIdentifier++).ToString() + "_" + sTimestamp;
                }

                // The name is added only on request, so a call with false can return the same name
                // again on the next call.
                if (bIsAddToTheDatasetNameList)
                {
                    hsExistingDatasetNameU.Add(sDatasetName.ToUpper());
                }
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;
        }

        /// <summary>
        /// Rename a conditioned dataseet.
        /// </summary>
        /// <param name="sDCRunName"></param>
        /// <param name="sOldFileName"></param>
        /// <param name="sNewFileName"></param>
        /// <returns></returns>
        public static string RenameConditionedDataset(string sDCRunName, string sOldFileName, string sNewFileName)
        {
            string ret = string.Empty;
            string sOldDatasetName = string.Empty;
            string sNewDatasetName = string.Empty;

            try
            {
                // Blank arguments return "" with nothing renamed, the same result as a successful
                // rename.
                if (string.IsNullOrEmpty(sDCRunName) || string.IsNullOrEmpty(sOldFileName) || string.IsNullOrEmpty(sNewFileName))
                {
                    goto LabelEnd;
                }

                // File names shorter than 18 characters also return "" without renaming. This
                // ensures that Substring(17) below leaves at least one character of dataset name.
                if(sOldFileName.Length < 18 || sNewFileName.Length < 18)
                {
                    goto LabelEnd;
                }
                // The first 17 characters are skipped as the prefix before the dataset name,
                // matching the "<timestamp> <name>" file naming used in ConditionedByTimeStamps.
                sOldDatasetName = sOldFileName.Substring(17);
                sNewDatasetName = sNewFileName.Substring(17);


                string dataConditionedFolder = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRunName);
                if (!Directory.Exists(dataConditionedFolder))
                {
                    ret = string.Format(Resources.FolderDoesNotExist, dataConditionedFolder);
                    goto LabelEnd;
                }

                string dataConditionedByTimeStampsFolder = Path.Combine(dataConditionedFolder, @"ConditionedByTimeStamps");
                if (!Directory.Exists(dataConditionedByTimeStampsFolder))
                {
                    ret = string.Format(Resources.FolderDoesNotExist, dataConditionedByTimeStampsFolder);
                    goto LabelEnd;
                }

                string oldFileName = Path.Combine(dataConditionedByTimeStampsFolder, sOldFileName + ".txt");
                if (!File.Exists(oldFileName))
                {
                    ret = string.Format(Resources.FileDoesNotExist, oldFileName);
                    goto LabelEnd;
                }

                //Check if the new file name has been added in somewhere else
                ret = UpdateExistingDatasetNameList();
                // The shared name set is rebuilt from all runs before the check, so names added on
                // disk since the last refresh are taken into account.
                if (ret != "")
                {
                    goto LabelEnd;
                }

                // The new dataset name must be unused in every run, with case ignored. The check
                // reads the set rebuilt just above.
                if (AppContentBase.m_hsExistingDatasetName.Contains(sNewDatasetName.ToUpper()))
                {
                    ret = string.Format(Resources.DatasetNameAlreadyExists, sNewDatasetName);
                    goto LabelEnd;
                }

                // A file with the new name on disk is refused separately, even if its dataset name
                // is not in any list file.
                string newFileName = Path.Combine(dataConditionedByTimeStampsFolder, sNewFileName + ".txt");
                if (File.Exists(newFileName))
                {
                    ret = string.Format(Resources.FileAlreadyExists, newFileName);
                    goto LabelEnd;
                }


                //Call the move method to rename the file
                FileInfo fi = new FileInfo(oldFileName);
                // Only the data file is renamed. The run's dataset list file and the shared name
                // set are not updated here.
                if (fi != null)
                {
                    fi.MoveTo(newFileName);
                }

            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;
        }

        /// <summary>
        /// Get all exisitng CMIOIODevice save in Tag table.
        /// </summary>
        /// <returns></returns>
        public static string GetCIMIODeviceInDB(string sPwIn, string sPwOnServer, out string sOut)
        {
            // sOut is returned as the distinct device names joined with semicolons, in query
            // order, or "" when the table has no rows.
            string ret = "";
            DataTable rs = null;
            string sTemp;
            List<string> lstCIMIODevice = null;

            sOut = "";

            try
            {
                // The two passwords are compared ordinally with case counting, and no query runs
                // unless they are equal.
                if (!sPwIn.Equals(sPwOnServer, StringComparison.InvariantCulture))
                {
                    ret = Resources.InvalidPassword;
                    goto LabelEnd;
                }

                // DISTINCT with ORDER BY returns each device value once in sorted order; an empty
                // name and NULL can both appear as separate rows.
                sTemp = "SELECT DISTINCT CIMIODevice FROM Tags ORDER BY CIMIODevice";
                lock (m_cnCfgDBSQLLockObject)
                {
                    // Every use of the configuration DB connection in this class runs under
                    // m_cnCfgDBSQLLockObject, so only one statement uses it at a time.
                    ret = SQLDBUtils.GetCliRS(GetCfgDBCn(), sTemp, out rs);
                }

                if (ret.Length > 0)
                {
                    goto LabelEnd;
                }

                if (rs.Rows.Count == 0)
                {
                    goto LabelEnd;
                }

                lstCIMIODevice = new List<string>();
                foreach (DataRow ts in rs.Rows)
                {
                    // A null cell is stored as "". Any other value, DBNull included, goes through
                    // ToString.
                    if (ts["CIMIODevice"] == null)
                    {
                        lstCIMIODevice.Add("");
                    }
                    else
                    {
                        lstCIMIODevice.Add(ts["CIMIODevice"].ToString());
                    }
                }

                if (lstCIMIODevice.Count > 0)
                {
                    sOut = string.Join(AOLConstants.StringSemicolon, lstCIMIODevice);
                }
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            // This clean-up runs on every path that reaches LabelEnd, including the early exits,
            // and it releases the list and the DataTable.
            ArrayUtils.NullAStringList(ref lstCIMIODevice);

            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return ret;

        }

        /// <summary>
        /// Replace all CMIOIODevice in Tag with a new name.
        /// </summary>
        /// <returns></returns>
        public static string RenameCIMIODevice(string sPwIn, string sPwOnServer, string sCurrentDeviceName, string sNewDeviceName)
        {
            string ret = "";
            string sTemp;
            double dt;

            try
            {
                // A wrong password returns before any statement runs, but the configuration
                // timestamps at the end are still updated.
                if (!sPwIn.Equals(sPwOnServer, StringComparison.InvariantCulture))
                {
                    ret = Resources.InvalidPassword;
                    goto LabelEnd;
                }

                // Dummy2 serves as a scratch marker column. It is cleared on every row first so
                // that only the rows marked next are renamed.
                sTemp = "UPDATE Tags SET Dummy2 = ''";

                lock (m_cnCfgDBSQLLockObject)
                {
                    ret = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sTemp);
                }

                //Make Dummy2 = 'zzzzz' for tags reference to sCurrentDeviceName, any CIMIODevice not in sCurrentDeviceName will remain Dummy2 = ''
                if (ret.Length > 0)
                {
                    goto LabelEnd;
                }

                // An empty current name selects the tags with an empty or NULL device. Otherwise
                // single quotes are doubled so the name stays inside the SQL string literal.
                if (sCurrentDeviceName.Length == 0)
                {
                    sTemp = "UPDATE Tags SET Dummy2 = 'zzzzz' WHERE CIMIODevice = '' OR CIMIODevice IS NULL";
                }
                else
                {
                    sTemp = "UPDATE Tags SET Dummy2 = 'zzzzz' WHERE CIMIODevice = '" + sCurrentDeviceName.Replace("'", "''") + "'";
                }

                lock (m_cnCfgDBSQLLockObject)
                {
                    ret = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sTemp);
                }

                if (ret.Length > 0)
                {
                    goto LabelEnd;
                }

                // Clearing the device writes Validated = 2 and CIMIODeviceUserEntered = 0. A
                // non-empty name writes Validated = 3 and CIMIODeviceUserEntered = 1. Only the
                // marked rows change.
                if (sNewDeviceName.Length == 0)
                {
                    sTemp = "UPDATE Tags SET CIMIODevice = '" + sNewDeviceName
                        + "', Validated = 2, CIMIODeviceUserEntered=0 WHERE Dummy2 = 'zzzzz'"; //System prepare code
                }
                else
                {
                    sTemp = "UPDATE Tags SET CIMIODevice = '" + sNewDeviceName.Replace("'", "''")
                        + "', Validated = 3, CIMIODeviceUserEntered=1 WHERE Dummy2 = 'zzzzz'"; //User prepare add or rename
                }

                // The four statements each take the lock on their own, so other callers can run
                // statements between the steps. A failure after marking leaves Dummy2 set on the
                // marked rows.
                lock (m_cnCfgDBSQLLockObject)
                {
                    ret = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sTemp);
                }

                if (ret.Length > 0)
                {
                    goto LabelEnd;
                }

                //Set Dummy2 to ""
                sTemp = "UPDATE Tags SET Dummy2 = ''";

                // The marker column is reset on all rows at the end, so the next call starts from
                // a clean Dummy2.
                lock (m_cnCfgDBSQLLockObject)
                {
                    ret = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sTemp);
                }

                if (ret.Length > 0)
                {
                    goto LabelEnd;
                }
                
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

        LabelEnd:;

            if (ret.Length > 0)
            {
                ret = ret + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            // The Tags_CIMIODevice and Tags_Validated configuration timestamps are set to the
            // current OLE Automation date on every return path, whether the call succeeded or
            // failed.
            dt = DateTime.Now.ToOADate();
            AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_CIMIODevice"), dt);
            AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Validated"), dt);

            return ret;
        }

        /// <summary>
        /// Get model attribution by its MID
        /// </summary>
        /// <param name="iMID"></param>
        /// <param name="iAPRunType"></param>
        /// <param name="bRunModelInRTOMode"></param>
        /// <param name="sModelName"></param>
        /// <param name="sOffDir"></param>
        /// <param name="sOnDir"></param>
        /// <param name="sObjectToRun"></param>
        /// <param name="sObjectList"></param>
        /// <returns></returns>
        public static string GetModelAttrsByMID(int iMID, out short iAPRunType, out bool bRunModelInRTOMode, out string sModelName, out string sOffDir, out string sOnDir, out string sObjectToRun, out string sObjectList)
        {
            // The call runs under the configuration DB lock, and all out values come straight from
            // SQLDBUtils for the given model ID.
            lock (m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.GetModelAttrsByMID(GetCfgDBCn(), iMID, out iAPRunType, out bRunModelInRTOMode, out sModelName, out sOffDir, out sOnDir, out sObjectToRun, out sObjectList);
            }
        }

        /// <summary>
        /// Get the second wait after model opened.
        /// </summary>
        /// <param name="iMID"></param>
        /// <param name="nSecondsToWaitAfterOpen"></param>
        /// <returns></returns>
        public static string GetWaitAfterModelOpen(int iMID, out int nSecondsToWaitAfterOpen)
        {
            // The configured wait in seconds after opening the model is read under the same DB
            // lock.
            lock (m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.GetWaitAfterModelOpen(GetCfgDBCn(), iMID, out nSecondsToWaitAfterOpen);
            }
        }

        /// <summary>
        /// Get the model name and MID if there is only one model.
        /// </summary>
        /// <param name="iMID"></param>
        /// <param name="sModelName"></param>
        /// <returns></returns>
        public static string GetModelNameMIDIfOnlyOneModel(out int iMID, out string sModelName)
        {
            // The lock is held for the whole lookup, and what the out values hold when there is
            // not exactly one model is decided by SQLDBUtils.
            lock (m_cnCfgDBSQLLockObject)
            {
                return SQLDBUtils.GetModelNameMIDIfOnlyOneModel(GetCfgDBCn(), out iMID, out sModelName);
            }
        }
    }
}

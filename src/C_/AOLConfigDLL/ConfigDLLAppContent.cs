/*
 * Runs a data-conditioning run over a time range and keeps per-run folders under
 * ProjectPath/ConditionedData. The run works in stages: it clears or rejects an existing run of
 * the same name, builds the run's folder tree and refreshes the configuration caches, then loads
 * raw tag data. It then steps through snapshots, either one minute apart or along timestamps read
 * from an Excel-derived file. For each snapshot it does steady-state detection, averaging,
 * formulas and overrides, writes a conditioned data file, and adds a semicolon-separated summary
 * line. The work state lives in AppContentBase fields reached through the type name, so each
 * snapshot must reset that state before recalculating it. Failures travel as returned strings
 * through goto EndRoutine, where the routine name is appended. The utility methods list the run
 * folders and read their summary files.
 */
using AOLUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace AOLConfigDLL
{
    /// <summary>
    /// This class is the content interface for use with ConfigDLL.
    /// </summary>
    public partial class ConfigDLLAppContent : ClientAppContent
    {
		/// <summary>
		/// Returns an empty string on success, otherwise the accumulated error text. The summary
		/// file content comes back through sDCRunSummryFileContent. The progress formula subtracts
		/// dStartTime from a snapshot's ToOADate(), so dStartTime and dEndTime are treated as
		/// values on the OLE date scale.
		/// </summary>
		public string StartDataConditioningRun(IAOLConfig xConfigObj, string sDCRName, string sDCRunDefaultName, string sDescription,
			double dStartTime, double dEndTime, List<string> lstTagname, Dictionary<int, bool> dicTIDDirectlyIncluded, ref ICallBackAgent xCallBackAgent, CultureInfo xClientUICultureInfo, out string sDCRunSummryFileContent)
		{
			// sErrMsg holds the run's failure; sErrMsg1 holds only a failure from writing the
			// summary, and the two are merged at the end.
			string sErrMsg = "";
			string sErrMsg1 = "";

			bool bExistsAlready;
			string sPath, sDataConditioningTimeSetListPath, sDataConditioningTagListPath, sDataConditioningTimeSetListFilePathName, sDCRunSummryFilePathName = "";
			DCRunSummary theDCRunSummary = null;
			DateTime dtStart, dtEnd, dtActualStart, dtActualEnd;

			// The actual start and end indices are set only in Excel mode; otherwise they stay 0,
			// and InitializeCurrentPosition receives 0.
			int idxTimestampPointActualStart = 0, idxTimestampPointActualEnd = 0;
			int iNumCompleteSnapshots = 0, iNumGoodSnapshots = 0, iNumSteadyStateSnapshots = 0, iCompleteSnapshots = 0;
			int iProcessingProgress, iProcessingProgressLast;
			List<string> lstConditionedDataSetSummaryInformation = new List<string>();
			List<string> lstStartingFileContent = new List<string>();
			string sDefaultDatasetName;
			string sFileContent;
			bool bCreateNewFile = true;

			TagCVTB theTagCVTB, theTagCVTBOut;
			string sErrNote;
			List<string> lstContent;

			bool bFirstPass = true;
			bool bLastPass;

			List<DateTime> lstDateTimeAvgIntEndTime = null;
			// In Excel mode this becomes the last index of the timestamp list. At -1 it can never
			// match idxTimestampPoint, which is fine because it is compared only in Excel mode.
			long lngLastSSDTime = -1;
			int idxTimestampPoint = 0;

			string sRawDataExcelFile;
			bool bFromExcel = false;
			bool bFirstTime = true;

			sDCRunSummryFileContent = "";

			try
			{
				// The name is compared case-insensitively against the existing subfolders of
				// ConditionedData.
				sErrMsg = DataConditioningRunNameExists(sDCRName, out bExistsAlready);
				if (sErrMsg != "")
					goto EndRoutine;
				if (bExistsAlready)
				{
					foreach (short idx in AOLSystemHelper.m_arrDCRunsCfgTimeStampIndex)
						AOLSystemHelper.SetCfgClientTimeStampByIndex(idx, -1);
					// The DC-run config timestamps are set to -1 before CompleteDCRunUpdate, so
					// the refreshed run list is what the ContainsKey check below consults.
					sErrMsg = CompleteDCRunUpdate(xConfigObj, Pw);
					if (sErrMsg != "")
						goto EndRoutine;
					// A folder whose upper-cased name is not a registered run is deleted. If that
					// deletion fails, the caller gets the folder-already-exists message instead of
					// the delete error.
					if (! TheProjInfo.theDCRunsGroup.dicDCRunByName.ContainsKey(sDCRName.ToUpper()))
					{
						sErrMsg = DeleteDCRunFile(sDCRName);
						if (sErrMsg.Length > 0)
						{
							sErrMsg = string.Format(AOLLocalization.Properties.Resources.DataConditioningFolderWithNameAlreadyExistsThisMayResultFromTheFailureOfPreviousDeletingOBBB, sDCRName);
							goto EndRoutine;
						}
					}
					// Existence is re-checked after cleanup: a folder that still exists belongs to
					// a registered run, so the name is rejected.
					sErrMsg = DataConditioningRunNameExists(sDCRName, out bExistsAlready);
					if (sErrMsg != "")
						goto EndRoutine;
					if (bExistsAlready)
					{
						sErrMsg = string.Format(AOLLocalization.Properties.Resources.DataConditioningNameAlreadyExistsPleaseUseAnotherName, sDCRName);
						goto EndRoutine;
					}
				}

				// The run folder holds ConditionedByTimeStamps (one file per written snapshot),
				// ConditionedByTagNames, the dataset list file and the summary file.
				sPath = Path.Combine(ProjectPath, "ConditionedData", sDCRName);
				if (!Directory.Exists(sPath))
					Directory.CreateDirectory(sPath);

				sDataConditioningTimeSetListPath = Path.Combine(sPath, "ConditionedByTimeStamps");
				if (!Directory.Exists(sDataConditioningTimeSetListPath))
					Directory.CreateDirectory(sDataConditioningTimeSetListPath);

				sDataConditioningTagListPath = Path.Combine(sPath, "ConditionedByTagNames");
				if (!Directory.Exists(sDataConditioningTagListPath))
					Directory.CreateDirectory(sDataConditioningTagListPath);

				sDataConditioningTimeSetListFilePathName = Path.Combine(sPath, "ConditionedDataSetList.txt");

				sDCRunSummryFilePathName = Path.Combine(sPath, "DCRunSummry.txt");

				// Start and End options convert the two bounds separately; either failure ends the
				// run before any summary object exists.
				sErrMsg = AOLTime.DoubleToDateTime(dStartTime, DoubleToDateTimeOptionEnum.Start, out dtStart);
				if (sErrMsg != "")
					goto EndRoutine;
				sErrMsg = AOLTime.DoubleToDateTime(dEndTime, DoubleToDateTimeOptionEnum.End, out dtEnd);
				if (sErrMsg != "")
					goto EndRoutine;
				theDCRunSummary = new DCRunSummary(sDCRName, sDescription, dtStart, dtEnd);
				// Setup keys get a "Setup_" prefix and are joined by TAG_ADDED, UNITS and
				// SECTIONS. Their client timestamps, plus the tag config indices, are set to -1
				// after the tag, section, unit and bad-data-slice caches are cleared.
				sErrMsg = AOLSystemHelper.GetSetupFieldsForDCRunInput(out List<string> lstSetupFieldKey);
				if (sErrMsg != "")
					goto EndRoutine;
				for (int i = 0; i < lstSetupFieldKey.Count; i++)
					lstSetupFieldKey[i] = "Setup_" + lstSetupFieldKey[i];
				lstSetupFieldKey.Add("TAG_ADDED");
				lstSetupFieldKey.Add("UNITS");
				lstSetupFieldKey.Add("SECTIONS");
				TheProjInfo.theTagGroup.ClearCache();
				TheProjInfo.theSectionsGroup.ClearCache();
				TheProjInfo.theUnitsGroup.ClearCache();
				TheProjInfo.theBadDataSlicesGroup.ClearCache();
				foreach (short idx in AOLSystemHelper.m_arrTagsCfgTimeStampIndex)
					AOLSystemHelper.SetCfgClientTimeStampByIndex(idx, -1);
				AOLSystemHelper.SetCfgClientTimeStampByKeyList(lstSetupFieldKey, -1);

				// The input is dumped first, then setup, sections, bad-data slices, slice tags and
				// pattern matches are refreshed in that order. A sections failure gets its own
				// prefixed message.
				sErrMsg = DumpInputForDCRun(xConfigObj, sDCRName, lstTagname, dicTIDDirectlyIncluded);
				if (sErrMsg != "")
					goto EndRoutine;
				sErrMsg = CompleteSetupUpdate(xConfigObj, Pw);
				if (sErrMsg != "")
					goto EndRoutine;
				sErrMsg = GetWholeTable(xConfigObj, "Sections");
				if (sErrMsg != "")
				{
					sErrMsg = AOLLocalization.Properties.Resources.ErrorEncounteredWhileRetrievingSectionsInformationErr + sErrMsg;
					goto EndRoutine;
				}
				sErrMsg = CompleteBadDataSliceUpdate(xConfigObj, Pw);
				if (sErrMsg != "")
					goto EndRoutine;
				sErrMsg = CompleteBadDataSliceTagUpdate(xConfigObj, Pw);
				if (sErrMsg != "")
					goto EndRoutine;
				sErrMsg = CompletePatternMatchUpdate(xConfigObj, Pw);
				if (sErrMsg != "")
					goto EndRoutine;
				// This count sizes the three work arrays below and is the wrap point of the trend
				// ring index in the snapshot loop.
				AppContentBase.m_NumDataPoints = 20160;

				sErrMsg = LoadCfgForDCRun(dicTIDDirectlyIncluded);
				if (sErrMsg != "")
					goto EndRoutine;

				// Only null arrays are allocated; arrays left from an earlier run are reused as
				// they are.
				if (AppContentBase.m_arrHeavy == null) AppContentBase.m_arrHeavy = new float[AppContentBase.m_NumDataPoints];
				if (AppContentBase.m_arrLight == null) AppContentBase.m_arrLight = new float[AppContentBase.m_NumDataPoints];
				if (AppContentBase.m_arrSSPV == null) AppContentBase.m_arrSSPV = new double[AppContentBase.m_NumDataPoints];

				sErrMsg = FileFolderUtils.Get_RawDataFromExcel_and_NoSSD_FilePathName(out sRawDataExcelFile);
				if (sErrMsg != "")
					goto EndRoutine;
				// The flag stays false while the Excel timestamps are read and becomes true only
				// when that file exists and reading it succeeded.
				AppContentBase.m_SameAvgPeriodAndNoSSD = false;
				bFromExcel = File.Exists(sRawDataExcelFile);
				if (bFromExcel)
				{
					// Excel mode takes its timestamps from the file and clips the range to actual
					// indices, for example start index 5 and end index 14 give 10 snapshots. dtEnd
					// is replaced by the actual end time so the loop condition stops there.
					sErrMsg = FileFolderUtils.AveragePeriodIntervalEndDateTimeListFromFile(sRawDataExcelFile, out double dAvgPeriod, out double dStartTimeInSecondsFromExcel, out lstDateTimeAvgIntEndTime);
					if (sErrMsg != "")
						goto EndRoutine;
					lngLastSSDTime = lstDateTimeAvgIntEndTime.Count - 1;
					sErrMsg = AOLTime.GetActualStartAndEndTime(dtStart, dtEnd, lstDateTimeAvgIntEndTime, out dtActualStart, out dtActualEnd, out idxTimestampPointActualStart, out idxTimestampPointActualEnd);
					if (sErrMsg != "")
						goto EndRoutine;
					idxTimestampPoint = idxTimestampPointActualStart;
					dtEnd = dtActualEnd;
					iNumCompleteSnapshots = idxTimestampPointActualEnd - idxTimestampPointActualStart + 1;
				}
				AppContentBase.m_SameAvgPeriodAndNoSSD = bFromExcel;

				// Raw data is read only for non-formula tags, and each is positioned at the actual
				// start index (0 outside Excel mode).
				foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
				{
					if (TIS.TagType == TagType.Formula)
						continue;
					sErrMsg = TIS.ReadRawDataFromFile();
					if (sErrMsg != "")
						goto EndRoutine;
					TIS.InitializeCurrentPosition(bFromExcel, idxTimestampPointActualStart);
				}


				// Generate conditioned data file for every snapshot containing the data of all or part of the tags

				TimeSpan oneMinuteSpan = TimeSpan.FromMinutes(1);
				DateTime dtOneSnapshot;
				// The first snapshot is the first in-range Excel timestamp or, in minute mode, the
				// requested start.
				if (bFromExcel)
					dtOneSnapshot = lstDateTimeAvgIntEndTime[idxTimestampPoint];
				else
					dtOneSnapshot = dtStart;

				AppContentBase.m_SSColFreq = 1f;
				// The trend ring ID and count restart for this run.
				AppContentBase.ReinitializeTrendIDAndCound();
				sErrMsg = AOLSystemHelper.GetDumpFileHeader(out string sDumpFileHeader);
				if (sErrMsg != "")
					goto EndRoutine;
				// The list file buffer starts with the dump header, a blank line and the dataset
				// heading; these reach the file with the first flush only.
				lstStartingFileContent.Add(sDumpFileHeader);
				lstStartingFileContent.Add("");
				lstStartingFileContent.Add(ConditionedDataSet.ConditionedDataSetHeading());

				iCompleteSnapshots = 0;
				iNumSteadyStateSnapshots = 0;
				iNumGoodSnapshots = 0;
				iProcessingProgress = 0;
				xCallBackAgent.SendMessage(iProcessingProgress.ToString());
				iProcessingProgressLast = iProcessingProgress;
				List<string> lstProblemTagNames = new List<string>();

				// Refreshes the existing dataset names before GetDefaultDatasetName is called once
				// per written snapshot in the loop.
				UpdateExistingDatasetNameList();

				bLastPass = false;
				xCallBackAgent.SendMessage(AOLLocalization.Properties.Resources.CleaningData);



				// Checking AOLExcel
				if (AppContentBase.m_lstFormulaTID.Count > 0)
				{
					sErrMsg = FormulaUtils.CheckAOLExcel();
					if (sErrMsg != "")
						goto EndRoutine;
				}


				do
				{
					// In minute mode, a snapshot is the last one when the next minute would pass
					// dtEnd. For example, with a start of 10:00 and an end of 10:02:30, the
					// snapshots are 10:00, 10:01 and 10:02, and 10:02 is the last pass because
					// 10:03 is past the end.
					if (bFromExcel)
						bLastPass = idxTimestampPoint == lngLastSSDTime;
					else
					{
						if (dtOneSnapshot + oneMinuteSpan > dtEnd)
							bLastPass = true;
						else
							bLastPass = false;
					}



					// The index is advanced before processing. In Excel mode it then points at the
					// next timestamp; in both modes it drives progress and the cancel check.
					idxTimestampPoint++;


					AppContentBase.m_lstExplanationForSolutionSteadyState.Clear();
					AppContentBase.m_lstExplanationForRampSteadyState.Clear();
					// Index 0 is a placeholder that later receives the headline explanation;
					// detail lines are appended after it.
					AppContentBase.m_lstExplanationForSolutionSteadyState.Add("");



					// Order matters: raw points for non-formula tags first, then formulas over
					// those points, then overrides for every tag including formulas.
					foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
					{
						if (TIS.TagType == TagType.Formula)
							continue;

						sErrMsg = TIS.GetARawDataPoint(dtOneSnapshot);
						if (sErrMsg != "")
							goto EndRoutine;
					}
					if (AppContentBase.m_lstFormulaTID.Count > 0)
					{
						sErrMsg = AppContentBase.EvaluateAllFormula();
						if (sErrMsg != "")
							goto EndRoutine;
					}
					foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
					{
						sErrMsg = TIS.ApplyOverrideToCalculateConditionedValue(true);
						if (sErrMsg != "")
							goto EndRoutine;
					}


					// The trend ring is skipped in Excel mode. The ID wraps at m_NumDataPoints,
					// while the count saturates there: with 20160, ID 20159 becomes 0 on the next
					// snapshot and the count stays at 20160.
					if (!AppContentBase.m_SameAvgPeriodAndNoSSD)
					{
						AppContentBase.m_CurrentTrendID = AppContentBase.m_CurrentTrendID + 1;
						if (AppContentBase.m_CurrentTrendID >= AppContentBase.m_NumDataPoints)
							AppContentBase.m_CurrentTrendID = 0;
						AppContentBase.m_CurrentTrendCount = AppContentBase.m_CurrentTrendCount + 1;
						if (AppContentBase.m_CurrentTrendCount > AppContentBase.m_NumDataPoints)
							AppContentBase.m_CurrentTrendCount = AppContentBase.m_NumDataPoints;


						foreach (string sTag_TID in AppContentBase.m_lstTagCVTBTID)
						{
							theTagCVTB = AppContentBase.m_dicTIDTagCVTB[sTag_TID];
							if (theTagCVTB.AveragePeriod > 0 || theTagCVTB.SSTimeSpan > 0 || theTagCVTB.TrendOn)
								theTagCVTB.SetTrendQual(AppContentBase.m_CurrentTrendID);
						}
					}



					// Steady-state flags, print statuses, bad-tag counters and maxima are reset
					// each snapshot, because the CalcSSDev pass below is followed by reads of
					// these fields.
					AppContentBase.ClearNonSsCols();
					AppContentBase.m_SteadyState = 1f;
					AppContentBase.m_RampSS = 1f;
					AppContentBase.m_HO_Prt = AOLLocalization.Properties.Resources.OK;
					AppContentBase.m_HR_Prt = AOLLocalization.Properties.Resources.OK;
					AppContentBase.m_RO_Prt = AOLLocalization.Properties.Resources.OK;
					AppContentBase.m_RR_Prt = AOLLocalization.Properties.Resources.OK;
					AppContentBase.m_SO_Prt = AOLLocalization.Properties.Resources.OK;
					AppContentBase.m_SR_Prt = AOLLocalization.Properties.Resources.OK;
					AppContentBase.m_NBadOpt = 0;
					AppContentBase.m_NBadRpt = 0;
					AppContentBase.m_MaximumVariation = 0;
					AppContentBase.m_MaximumDeviation = 0;
					AppContentBase.ReInitSections();
					// Status messages are sent once here and re-armed whenever the progress
					// percentage rises, so they repeat per percent step.
					if (bFirstTime)
					{
						bFirstTime = false;
						xCallBackAgent.SendMessage(AOLLocalization.Properties.Resources.CarryingOutSteadyStateDetection);
					}

					foreach (string sTag_TID in AppContentBase.m_lstTagCVTBTID)
					{
						theTagCVTB = AppContentBase.m_dicTIDTagCVTB[sTag_TID];
						if (theTagCVTB.SSTimeSpan > 0)
							theTagCVTB.CalcSSDev();
					}

					// Steady state is lost only when the bad count exceeds the maximum. With a
					// maximum of 2, three bad tags give 0, while two keep the flag at 1.
					if (AppContentBase.m_NBadOpt > AppContentBase.m_SSMaxBadTags)
						AppContentBase.m_SteadyState = 0;
					if (AppContentBase.m_NBadRpt > AppContentBase.m_SSMaxBadTags)
						AppContentBase.m_RampSS = 0;


					foreach (string sTag_TID in AppContentBase.m_lstSSDTagTID)
					{
						theTagCVTB = AppContentBase.m_dicTIDTagCVTB[sTag_TID];
						// A target TID that is empty or "0" means no output tag. The output gets
						// the SSD quality, and either the deviation or, when m_SSDevStatFlag is 1,
						// the SSD indicator.
						if (theTagCVTB.SSOutTID != "0" && !string.IsNullOrEmpty(theTagCVTB.SSOutTID))
						{
							theTagCVTBOut = AppContentBase.m_dicTIDTagCVTB[theTagCVTB.SSOutTID];
							theTagCVTBOut.ValQual = QualUtils.QualC2Int(theTagCVTB.SSDQual);
							if (AppContentBase.m_SSDevStatFlag != 1)
								theTagCVTBOut.Value = theTagCVTB.SSDev;
							else
								theTagCVTBOut.Value = theTagCVTB.SsdIndicator;
						}
					}

					if (bFirstPass)
					{
						bFirstPass = false;
						xCallBackAgent.SendMessage(AOLLocalization.Properties.Resources.CalculatingAverages);
					}


					// Averages run after steady-state detection, then section steady state, then
					// average outputs are copied and the average-related overrides are applied.
					foreach (string sTag_TID in AppContentBase.m_lstTagCVTBTID)
					{
						theTagCVTB = AppContentBase.m_dicTIDTagCVTB[sTag_TID];
						if (theTagCVTB.AveragePeriod > 0)
							theTagCVTB.CalcAvg();
					}
					AppContentBase.CalcSectionSS();
					foreach (string sTag_TID in AppContentBase.m_lstAvgTagTID)
					{
						theTagCVTB = AppContentBase.m_dicTIDTagCVTB[sTag_TID];
						if (!string.IsNullOrEmpty(theTagCVTB.AvgOutTID) && theTagCVTB.AvgOutTID != "0")
						{
							theTagCVTBOut = AppContentBase.m_dicTIDTagCVTB[theTagCVTB.AvgOutTID];
							theTagCVTBOut.ValQual = theTagCVTB.AvgQual;
							theTagCVTBOut.Value = theTagCVTB.Average;
						}
					}
					foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
					{
						sErrMsg = TIS.ApplyOverrideForAverageRelatedTags();
						if (sErrMsg != "")
							goto EndRoutine;
					}


					// Formulas are evaluated a second time, after averages and their overrides are
					// in place.
					foreach (string sTag_TID in AppContentBase.m_lstFormulaTID)
						AppContentBase.m_dicTIDFormulaTag[sTag_TID].CalcFormula("0", false);


					/////////////////////////////////////////////////////////////////////////
					/////// Copy the values for non-self-instrumented from the input  ///////
					/////////////////////////////////////////////////////////////////////////
					foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
					{
						sErrMsg = TIS.SetValueSourceForModelRun();
						if (sErrMsg != "")
							goto EndRoutine;
					}


					// The flag is set by any non-formula tag with OnPlot true; tag quality is not
					// checked here.
					bool OnPlottableTagIsGoodOrQuestionnable = false;

					// Each snapshot file holds the dump header, a blank line, the heading and one
					// line per non-formula tag.
					lstContent = new List<string>();
					lstContent.Add(sDumpFileHeader);
					lstContent.Add("");
					lstContent.Add(TagCVTB.ConditionedDataHeading());
					foreach (string sTag_TID in AppContentBase.m_lstTagCVTBTID)
					{
						theTagCVTB = AppContentBase.m_dicTIDTagCVTB[sTag_TID];
						if (theTagCVTB.TagType == TagType.Formula)
							continue;

						sErrMsg = theTagCVTB.ToConditionedDataLine(out string dataLine);
						if (sErrMsg != "")
							goto EndRoutine;
						lstContent.Add(dataLine);

						TagInSsd TIS = AppContentBase.m_dicTIDTagInSsd[sTag_TID];
						if (!OnPlottableTagIsGoodOrQuestionnable && theTagCVTB.OnPlot)
							OnPlottableTagIsGoodOrQuestionnable = true;
					}

					// The & binds tighter than ||, so a dataset is written when a plottable tag
					// exists, or on the last pass if none has been written yet; this ensures at
					// least one dataset.
					if (OnPlottableTagIsGoodOrQuestionnable || iCompleteSnapshots == 0 & bLastPass)
					{
						sFileContent = String.Join("\r\n", lstContent);
						sDefaultDatasetName = AOLTime.ToConditionedDataFileName(dtOneSnapshot);

						sErrMsg = GetDefaultDatasetName(sDCRName, sDefaultDatasetName, out string DatasetName, true);
						if (sErrMsg != "")
							goto EndRoutine;
						// The file name is the timestamp-based default name, a space, the dataset
						// name and ".txt".
						sErrMsg = FileFolderUtils.PutFileContent(Path.Combine(sDataConditioningTimeSetListPath, sDefaultDatasetName + " " + DatasetName + ".txt"), sFileContent);
						if (sErrMsg != "")
							goto EndRoutine;

						// The summary record fields are: dataset name, default name, steady Y/N,
						// good-quality Y/N, N, N, U, U, explanation. Every written dataset counts
						// toward iCompleteSnapshots whatever its steady state.
						lstConditionedDataSetSummaryInformation = new List<string>();
						lstConditionedDataSetSummaryInformation.Add(DatasetName);
						lstConditionedDataSetSummaryInformation.Add(sDefaultDatasetName);
						if (AppContentBase.m_SteadyState == 0)
						{
							iCompleteSnapshots = iCompleteSnapshots + 1;
							lstConditionedDataSetSummaryInformation.Add("N");
						}
						else
						{
							iCompleteSnapshots = iCompleteSnapshots + 1;
							iNumSteadyStateSnapshots = iNumSteadyStateSnapshots + 1;
							lstConditionedDataSetSummaryInformation.Add("Y");
						}

						lstProblemTagNames.Clear();
						int iNumTagsDataNotGood = 0;
						// Formula and DoNothing tags are exempt from the quality check; each
						// failing tag adds its note and counts toward the bad total.
						foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
						{
							if (TIS.TagType == TagType.Formula || TIS.TagType == TagType.DoNothing)
								continue;
							theTagCVTB = AppContentBase.m_dicTIDTagCVTB[TIS.TID.ToString()];
							sErrMsg = TIS.CheckQualityToRun(out bool bChecked, out sErrNote);
							if (sErrMsg != "")
								goto EndRoutine;
							if (!bChecked)
							{
								lstProblemTagNames.Add(sErrNote);
								iNumTagsDataNotGood++;
							}
						}

						if (iNumTagsDataNotGood == 0)
						{
							iNumGoodSnapshots = iNumGoodSnapshots + 1;
							lstConditionedDataSetSummaryInformation.Add("Y");
						}
						else
							lstConditionedDataSetSummaryInformation.Add("N");
						lstConditionedDataSetSummaryInformation.Add("N");
						lstConditionedDataSetSummaryInformation.Add("N");

						// The headline says why steady state failed (too many bad tags, otherwise
						// tolerance) or confirms it with the maximum variation and deviation;
						// numbers use the en-US culture.
						if (AppContentBase.m_SteadyState == 0)
						{
							if (AppContentBase.m_NBadOpt > AppContentBase.m_SSMaxBadTags)
							{
								AppContentBase.m_lstExplanationForSolutionSteadyState[0] = L10nUtils.GetString("NumberOfBadTagsExceedsMaximumAllowed",
									AppContentBase.m_NBadOpt.ToString(AOLConstants.Culture_enUS),
									AppContentBase.m_SSMaxBadTags.ToString(AOLConstants.Culture_enUS));
							}
							else
								AppContentBase.m_lstExplanationForSolutionSteadyState[0] = L10nUtils.GetString("ToleranceExceeded");
						}
						else
						{
							if (AppContentBase.m_NBadOpt == 0)
								AppContentBase.m_lstExplanationForSolutionSteadyState[0] = L10nUtils.GetString("AtSteady_state");
							else
								AppContentBase.m_lstExplanationForSolutionSteadyState[0] = L10nUtils.GetString("AtSteadyStateThereAreBadTags", AppContentBase.m_NBadOpt.ToString(AOLConstants.Culture_enUS));
							AppContentBase.m_lstExplanationForSolutionSteadyState.Add(L10nUtils.GetString("MaximumSSDVariation", AppContentBase.m_MaximumVariation.ToString(AOLConstants.Culture_enUS)));
							AppContentBase.m_lstExplanationForSolutionSteadyState.Add(L10nUtils.GetString("MaximumSSDDeviation", AppContentBase.m_MaximumDeviation.ToString(AOLConstants.Culture_enUS)));
						}

						// The quality verdict is appended to the headline after two spaces,
						// choosing the singular text for exactly one bad tag, and problem notes
						// follow as detail lines.
						if (iNumTagsDataNotGood > 0)
						{
							if (iNumTagsDataNotGood == 1)
								AppContentBase.m_lstExplanationForSolutionSteadyState[0] = AppContentBase.m_lstExplanationForSolutionSteadyState[0] + "  " + L10nUtils.GetString("DoesNotHaveGoodQualityToRunModel", iNumTagsDataNotGood.ToString(AOLConstants.Culture_enUS));
							else
								AppContentBase.m_lstExplanationForSolutionSteadyState[0] = AppContentBase.m_lstExplanationForSolutionSteadyState[0] + "  " + L10nUtils.GetString("DoNotHaveGoodQualityToRunModel", iNumTagsDataNotGood.ToString(AOLConstants.Culture_enUS));
							foreach (string sErrNote0 in lstProblemTagNames)
								AppContentBase.m_lstExplanationForSolutionSteadyState.Add(sErrNote0);
						}
						else
						{
							AppContentBase.m_lstExplanationForSolutionSteadyState[0] = AppContentBase.m_lstExplanationForSolutionSteadyState[0] + "  " + L10nUtils.GetString("HasGoodQualityToRun");
						}
						lstConditionedDataSetSummaryInformation.Add("U");
						lstConditionedDataSetSummaryInformation.Add("U");

						// Explanation lines are joined with NewLineReplacement, so each record
						// stays on one line of the list file.
						lstConditionedDataSetSummaryInformation.Add(String.Join(AOLConstants.NewLineReplacement, AppContentBase.m_lstExplanationForSolutionSteadyState));


						lstStartingFileContent.Add(String.Join(AOLConstants.StringSemicolon, lstConditionedDataSetSummaryInformation));

						// Once the buffer holds more than 1000 lines it is appended to the list
						// file. The first write has no leading CRLF and carries the header; later
						// writes start with CRLF so the records continue the last line cleanly.
						if (lstStartingFileContent.Count > 1000)
						{
							string sFileContent0;
							if (bCreateNewFile)
							{
								sFileContent0 = String.Join("\r\n", lstStartingFileContent);
								bCreateNewFile = false;
							}
							else
								sFileContent0 = "\r\n" + String.Join("\r\n", lstStartingFileContent);
							File.AppendAllText(sDataConditioningTimeSetListFilePathName, sFileContent0);
							lstStartingFileContent.Clear();
						}

						// Conditioned points are recorded per non-formula tag only for snapshots
						// that produced a dataset.
						foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
						{
							if (TIS.TagType == TagType.Formula)
								continue;
							theTagCVTB = AppContentBase.m_dicTIDTagCVTB[TIS.TID.ToString()];
							sErrMsg = TIS.AddAConditionedDataPoint(dtOneSnapshot, theTagCVTB);
							if (sErrMsg != "")
								goto EndRoutine;
						}
					}
					// In Excel mode the index is already advanced, so the last snapshot gives 100;
					// for example, with a start of 5 and 10 snapshots, the first gives (6-5)/10 =
					// 10%. Minute mode uses the elapsed share of the OLE date span.
					if (bFromExcel)
						iProcessingProgress = (int)(100.0 * (idxTimestampPoint - idxTimestampPointActualStart) / iNumCompleteSnapshots);
					else
						iProcessingProgress = (int)(100.0 * (dtOneSnapshot.ToOADate() - dStartTime) / (dEndTime - dStartTime));
					// A message goes out only when the integer percentage rises.
					if (iProcessingProgress > iProcessingProgressLast)
					{
						xCallBackAgent.SendMessage(iProcessingProgress.ToString());
						iProcessingProgressLast = iProcessingProgress;
						bFirstPass = true;
						bFirstTime = true;
					}

					// Cancellation is polled only when the index is a multiple of 100. The whole
					// run folder is deleted, and nulling the summary means no summary file is
					// written and the out content stays empty.
					if (idxTimestampPoint % 100 == 0 && xCallBackAgent.StopTask)
					{
						xCallBackAgent.SendMessage("Canceling...");
						theDCRunSummary = null;
						try
						{
							if (Directory.Exists(sPath))
								Directory.Delete(sPath, true);
						}
						catch (Exception ex)
						{
							xCallBackAgent.SendMessage(String.Format(AOLLocalization.Properties.Resources.TheFolderCannotBeDeletedPleaseDeleteItManually, ex.Message));
						}
						goto EndRoutine;
					}


					// In Excel mode the break on the last pass stops the loop before reading past
					// the list's last index.
					if (bFromExcel)
					{
						if (bLastPass)
							break;//Exit Do
						dtOneSnapshot = lstDateTimeAvgIntEndTime[idxTimestampPoint];
					}
					else
						dtOneSnapshot = dtOneSnapshot + oneMinuteSpan;

				}
				while (dtOneSnapshot <= dtEnd);

				// Remaining buffered lines are flushed with the same leading-CRLF rule, so a run
				// with fewer than 1001 lines writes the header here.
				if (lstStartingFileContent.Count > 0)
				{
					string sFileContent0;
					if (bCreateNewFile)
					{
						sFileContent0 = String.Join("\r\n", lstStartingFileContent);
						bCreateNewFile = false;
					}
					else
						sFileContent0 = "\r\n" + String.Join("\r\n", lstStartingFileContent);
					File.AppendAllText(sDataConditioningTimeSetListFilePathName, sFileContent0);
					lstStartingFileContent.Clear();
				}
				// Each non-formula tag writes its collected conditioned data under the run name.
				foreach (TagInSsd TIS in AppContentBase.m_dicTIDTagInSsd.Values)
				{
					if (TIS.TagType == TagType.Formula)
						continue;
					sErrMsg = TIS.ConditionedDataToFile(sDCRName);
					if (sErrMsg != "")
						goto EndRoutine;
				}

				theDCRunSummary.DCRunDetails = L10nUtils.GetString("DataConditioningRanSuccessfully");
				// These are ratios from 0 to 1; for example, 30 steady snapshots out of 40 give
				// 0.75. With no datasets, both are 0.
				if (iCompleteSnapshots > 0)
				{
					theDCRunSummary.PercentAtSteadyState = ((float)iNumSteadyStateSnapshots) / iCompleteSnapshots;
					theDCRunSummary.PercentGood = ((float)iNumGoodSnapshots) / iCompleteSnapshots;
				}
				else if (iCompleteSnapshots == 0)
				{
					theDCRunSummary.PercentAtSteadyState = 0;
					theDCRunSummary.PercentGood = 0;
				}
				
				// The list file is written completely before this call reads it, and its error
				// becomes the run's result.
				sErrMsg = SetLastGoodAndAtSteadyState(sDataConditioningTimeSetListFilePathName);
			}
			catch (Exception ex)
			{
				// An exception becomes the error text with its stack trace, and the summary still
				// gets written below.
				sErrMsg = ex.Message + "\r\n" + ex.StackTrace;
			}
			EndRoutine:
			if (sErrMsg.Length > 0)
			{
				// Every failure path ends here; the summary, when it exists, records the error
				// status and text.
				sErrMsg = sErrMsg + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
				if (theDCRunSummary != null)
				{
					theDCRunSummary.DCRunStatus = L10nUtils.GetString("ErrorEncountered");
					theDCRunSummary.DCRunDetails = sErrMsg;
				}
			}
			else
			{
				if (theDCRunSummary != null)
					theDCRunSummary.DCRunStatus = L10nUtils.GetString("Completed");
			}

			if (theDCRunSummary != null)
			{
				AOLSystemHelper.GetCfgTimeStampIndex("DCRUN_ADDED");
				// The summary file is written even after a failure. A write error is placed first,
				// followed by a blank line and the run error.
				sErrMsg1 = theDCRunSummary.ToFileContent(xConfigObj, m_PwOnServer, sDCRunDefaultName, sDCRunSummryFilePathName, out sFileContent);
				if (sErrMsg1 != "")
				{
					sErrMsg1 = sErrMsg1 + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
					if (sErrMsg == "")
						sErrMsg = sErrMsg1;
					else
						sErrMsg = sErrMsg1 + "\r\n" + "\r\n" + sErrMsg;
				}
				sDCRunSummryFileContent = sFileContent;
			}

			return sErrMsg;
		}
		#region "Utility Functions"

		/// <summary>
		/// Check if sDCRName already exists
		/// </summary>
		/// <param name="sDCRName"></param>
		/// <param name="bExistsAlready"></param>
		/// <returns></returns>
		public static string DataConditioningRunNameExists(string sDCRName, out bool bExistsAlready)
		{
			string returnStr = "";
			List<string> lstDCRName;
			bExistsAlready = false;
			try
			{
				returnStr = GetDataConditioningRunNames(out lstDCRName);
				if (returnStr != "")
					goto EndRoutine;
				// Both sides are upper-cased, so "Run1" matches a folder "RUN1"; on failure
				// bExistsAlready stays false.
				bExistsAlready = lstDCRName.Exists(s => s.ToUpper() == sDCRName.ToUpper());
			}
			catch (Exception e)
			{
				returnStr = e.Message + "\r\n" + e.StackTrace;
			}

			EndRoutine:
			if (returnStr.Length > 0)
			{
				returnStr = returnStr + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return returnStr;
		}
		public static string GetDataConditioningRunNames(out List<string> lstDCRName)
		{
			string returnStr = "";
			lstDCRName = null;

			try
			{
				// The ConditionedData folder is created when missing, so a new project yields an
				// empty list rather than an error.
				string sPath = Path.Combine(AppContentBase.ProjectPath, "ConditionedData");
				if (! Directory.Exists(sPath))
					Directory.CreateDirectory(sPath);

				// lstDCRName stays null if an exception is thrown before the subfolders are
				// listed.
				returnStr = FileFolderUtils.GetSubfolderList(sPath, out lstDCRName);
			}
			catch (Exception e)
			{
				returnStr = e.Message + "\r\n" + e.StackTrace;
			}

			if (returnStr.Length > 0)
			{
				returnStr = returnStr + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return returnStr;
		}
		public static string GetDCRunSummaries(out List<string> lstDCRSummary)
		{
			string returnStr = "";
			lstDCRSummary = new List<string>();

			try
			{
				string sPath = Path.Combine(AppContentBase.ProjectPath, "ConditionedData");
				if (!Directory.Exists(sPath))
					Directory.CreateDirectory(sPath);

				string sDCRSummaryPathName;
				returnStr = FileFolderUtils.GetSubfolderList(sPath, out List<string> lstDCRName);
				if (returnStr != "")
					goto EndRoutine;
				// Summaries are read in subfolder order, and the first read error ends the loop,
				// leaving the summaries read so far in lstDCRSummary.
				foreach (string sDCRName in lstDCRName)
				{
					sDCRSummaryPathName = Path.Combine(sPath, sDCRName, "DCRunSummry.txt");
					returnStr = FileFolderUtils.GetFileContent(out string sDCRSummary, sDCRSummaryPathName);
					if (returnStr != "")
						goto EndRoutine;
					lstDCRSummary.Add(sDCRSummary);
				}
			}
			catch (Exception e)
			{
				// Exceptions become the message plus stack trace, followed by the routine name
				// like the other error paths.
				returnStr = e.Message + "\r\n" + e.StackTrace;
			}

		EndRoutine:
			if (returnStr.Length > 0)
			{
				returnStr = returnStr + "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return returnStr;
		}
		#endregion "Utility Functions"
    }
}

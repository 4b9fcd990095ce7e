/*
 * Runs outlier detection (OD) and smart sampling (SS) over the conditioned data set of a named DC
 * run. It works in two modes: a what-if preview that returns counts and per-timestamp status codes
 * to the caller, and a full run driven by the project Setup that also writes its parameters and
 * results back to the DCRuns table. OutlierDetection loads normalized tag values and timestamps
 * into an AOLDataSet through DataToObject. It computes new pairwise distances only when the
 * requested epsilon exceeds the stored maximum, loads neighbours within epsilon through
 * SetPointsInDisc, and then classifies each point. Persisted results rewrite one status column of
 * ConditionedDataSetList.txt and update DCRuns counters and config timestamps. Every method
 * reports failure as a non-empty string, turns exceptions into message plus stack trace, jumps to
 * its FINALLY label so cleanup still runs, and appends its routine name to any error.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using Microsoft.VisualBasic;
using System.Reflection;
using AOLUtils;
using AOLServiceDLL;
using AOLLocalization;
using AOLLocalization.Properties;
using APConnect;
using APSERVERDLLLib;
using AOLBDUtils;
using AOLDUtilM;


namespace AOLConfigDLL
{
	public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
	{
		/// <summary>
		/// Previews OD when bActiveOD is true, and SS otherwise. It uses the WhatIf* parameters
		/// stored on the DC run rather than the Setup values, and passes true as the what-if flag,
		/// so OutlierDetection does not persist its results. OD status codes are B (border), C
		/// (core), O (outlier) and U (any other type). SS codes are E (excluded) and I (kept).
		/// Returns "" on success; the counts and dicDataPointStatus are then filled in.
		/// </summary>
		public string StartWhatIfODetectionSSampling(IAOLConfig xConfigObj/*NOCLT*/, string sDCRName, bool bActiveOD, ref ICallBackAgent xCallBackAgent, CultureInfo xClientUICultureInfo
			, out int nOutlier, out int nBorder, out int nCore, out int iNExcludedBySS, out int iNKeptBySS, out Dictionary<string, string> dicDataPointStatus)
		{
            string sResult = "";
            float fNormalizationThreshold;
            float fAbsoluteTolerance;
            float fRelativeTolerance;
            DataToIncludeEnum iOldDataToInclude;
            int dt;
            float fEpsilon;
            int iNPointsInDisk;
            bool bParallelActive;
            string sDataFilePath = "";

            string sWorkDir;
            DCRunsGroup xDCRunsGroup = null;
            DCRun xDCRun;
            int iDCRunID;
            AOLDataSet xAOLDataSet = null;
            DataPoint xDataPoint = null;
            List<string> lstTimeStamp = null;
            string sType = "";
            bool bExcludedForSSampling = false;

            // C# requires every out parameter to be assigned before return, and the early gotos
            // and the catch can leave the method at any step. Setting them here means callers
            // always get zero counts and an empty dictionary rather than an undefined value.
            nOutlier = 0; nBorder = 0; nCore = 0; iNExcludedBySS = 0; iNKeptBySS = 0;
            dicDataPointStatus = new Dictionary<string, string>();


            try
            {
                // A non-empty result from ClearCache is an error and skips straight to the detach
                // step.
                sResult = TheProjInfo.ClearCache();
                if (sResult != "") goto FINALLY;

                sWorkDir = ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig;
                // The path is built before the run steps so that the detach in FINALLY targets
                // this DC run's distance data file.
                sDataFilePath = Path.Combine(Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName), FileNames.DistanceDataFileName);

                // CompleteDCRunUpdate is called first because the next line reads
                // TheProjInfo.theDCRunsGroup, which this call refreshes.
                sResult = CompleteDCRunUpdate(xConfigObj, Pw/*APCW*/);
                if (sResult != "") goto FINALLY;
                xDCRunsGroup = TheProjInfo.theDCRunsGroup;

                // Translates the run name into its ID. dicDCRun is keyed by the ID as a string, so
                // a missing key throws and is reported through the catch block.
                sResult = xDCRunsGroup.GetIDByName(sDCRName, out iDCRunID);
                if (sResult != "") goto FINALLY;
                xDCRun = xDCRunsGroup.dicDCRun[iDCRunID.ToString()];

                // The normalization threshold and tolerances are shared by both branches and come
                // from the DC run's what-if inputs, not from Setup.
                sResult = GetDCRunInputsForWhatIf(sDCRName, out fNormalizationThreshold, out fAbsoluteTolerance, out fRelativeTolerance);
                if (sResult != "") goto FINALLY;
                if (bActiveOD)
                {
                    // The OD branch reads only the *OD what-if columns, which
                    // StartODetectionSSampling writes after a successful full OD run.
                    bParallelActive = xDCRun.WhatIfParallelActiveOD.GetBoolValue();
                    fEpsilon = xDCRun.WhatIfEpsilonOD.GetFloatValue();
                    iNPointsInDisk = xDCRun.WhatIfNPointsInDiskOD.GetIntValue();
                    iOldDataToInclude = (DataToIncludeEnum)(xDCRun.WhatIfDataToIncludeOD.GetIntValue());

                    sResult = OutlierDetection(xConfigObj, sDCRName, sWorkDir, bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance, fEpsilon, iNPointsInDisk, iOldDataToInclude, ref xCallBackAgent, true, out xAOLDataSet, out lstTimeStamp);
                    if (sResult != "") goto FINALLY;

                    // A null data set or dictionary is not an error here: sResult is still "", so
                    // the caller gets success with zero counts and an empty status map.
                    if ((null == xAOLDataSet) || (xAOLDataSet.m_dicKeyDataPoint == null)) goto FINALLY;
                    foreach (int ii in xAOLDataSet.m_dicKeyDataPoint.Keys)
                    {
                        // Starts at "U" so any type other than Border, Core or Outlier is reported
                        // as unknown and not counted in any total.
                        sType = "U";
                        xDataPoint = xAOLDataSet.m_dicKeyDataPoint[ii];
                        if (xDataPoint.m_DataPointType == DataPointTypeEnum.Border)
                        {
                            nBorder++;
                            sType = "B";
                        }
                        else if (xDataPoint.m_DataPointType == DataPointTypeEnum.Core)
                        {
                            nCore++;
                            sType = "C";
                        }
                        else if (xDataPoint.m_DataPointType == DataPointTypeEnum.Outlier)
                        {
                            nOutlier++;
                            sType = "O";
                        }
                        // Key ii is the point's position in lstTimeStamp, because DataToObject
                        // keys points by index. Example: types Core, Outlier, Core for keys 0..2
                        // give nCore=2, nOutlier=1 and {ts0:"C", ts1:"O", ts2:"C"}. A repeated
                        // timestamp overwrites the earlier entry, but both points are still
                        // counted.
                        dicDataPointStatus[lstTimeStamp[ii]] = sType;
                    }
                }
                else
                {
                    bParallelActive = xDCRun.WhatIfParallelActiveSS.GetBoolValue();
                    fEpsilon = xDCRun.WhatIfEpsilonSS.GetFloatValue();
                    iNPointsInDisk = xDCRun.WhatIfNPointsInDiskSS.GetIntValue();
                    // dt carries the maximum point count for smart sampling, read from the
                    // WahtIfMaxNPoints column.
                    dt = xDCRun.WahtIfMaxNPoints.GetIntValue();
                    DataToIncludeEnum iOldDataToIncludeSS = (DataToIncludeEnum)(xDCRun.WhatIfDataToIncludeSS.GetIntValue());

                    sResult = SmartSampling(xConfigObj, sDCRName, sWorkDir, bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance
                                , fEpsilon, iNPointsInDisk, dt, iOldDataToIncludeSS, ref xCallBackAgent, true, out xAOLDataSet, out lstTimeStamp);
                    if (sResult != "") goto FINALLY;
                    if ((null == xAOLDataSet) || (xAOLDataSet.m_dicKeyDataPoint == null)) goto FINALLY;
                    foreach (KeyValuePair<int, DataPoint> pair in xAOLDataSet.m_dicKeyDataPoint)
                    {
                        // Each point is counted exactly once, as either excluded or kept. The two
                        // SS totals therefore add up to the number of points in the data set.
                        bExcludedForSSampling = pair.Value.ExcludedForSSampling;
                        if (bExcludedForSSampling) iNExcludedBySS++;
                        else iNKeptBySS++;
                        dicDataPointStatus[lstTimeStamp[pair.Key]] = bExcludedForSSampling ? "E" : "I";
                    }
                }
            }
            catch (System.Exception f)
            {
                // The exception text is returned as the error result instead of being rethrown.
                // Execution falls through to FINALLY, so the detach still runs.
                sResult = f.Message + "\r\n" + f.StackTrace;
            }

            // Every path, including success, goto exits and exceptions, reaches this label, so the
            // distance database is always detached before the method returns.
            FINALLY: ;

            //<<<<<<<<<<<<<<<<<<<<<<<<<<< IMPORTANT CHANGE to detach DB<<<<<<<<<<<<<<<<<<<<<<<<<<
            SQLDBUtils.DetachDBAfterCNClosureAndConfirmByProjectNameDataFilePathName(AppContentBase.ProjectName,
            sDataFilePath);
            //^^^^^^^^^^^^^^^^^^^^^^^^^^^^ IMPORTANT CHANGE to detach DB^^^^^^^^^^^^^^^^^^^^^^

            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            // Returns "" on success. On failure it returns the error text, followed by a line
            // naming this routine.
            return sResult;
		}

        /// <summary>
        /// Performs the real run from the project Setup. OD runs first, then SS, each only if
        /// active in Setup. After each stage succeeds, its parameters are written into the DC run's
        /// WhatIf* columns, and the matching config timestamps are refreshed. A later what-if run
        /// therefore starts from the values last used.
        /// </summary>
        public string StartODetectionSSampling(IAOLConfig xConfigObj/*NOCLT*/, string sDCRName, ref ICallBackAgent xCallBackAgent, CultureInfo xClientUICultureInfo)
        {
            string sResult = "";
            float fNormalizationThreshold;
            float fAbsoluteTolerance;
            float fRelativeTolerance;
            DataToIncludeEnum iDataToIncludeOD;
            DataToIncludeEnum iDataToIncludeSS;
            bool bActiveOD;
            float fEpsilonOD;
            int iNPointsInDiskOD;
            bool bActiveSS;
            float fEpsilonSS;
            int iNPointsInDiskSS;
            int iMaxNPoints;
            bool bParallelActive;

            string sDataFilePath = "";

            string sWorkDir;
            Setup xSetup;
            string sQuery = "";
            AOLDataSet xAOLDataSet = null;
            List<string> lstTimeStamp = null;

            try
            {
                sWorkDir = ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig;
                sDataFilePath = Path.Combine(Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName), FileNames.DistanceDataFileName);

                // Refreshes the Setup group before theSetup is read on the next line.
                sResult = CompleteSetupUpdate(xConfigObj, Pw/*APCW*/);
                if (sResult != "") goto FINALLY;
                xSetup = TheProjInfo.theSetupGroup.theSetup;

                bActiveOD = xSetup.ODActive.GetBoolValue();
                bActiveSS = xSetup.SSActive.GetBoolValue();
                
                // If neither stage is active, the method returns "" having done nothing, apart
                // from the detach in FINALLY.
                if (!(bActiveOD | bActiveSS)) goto FINALLY;
               

                // The normalization, tolerance and parallel settings are shared by both stages.
                // Epsilon, disk size and data selection are read separately for OD and SS.
                fNormalizationThreshold = xSetup.NormalizationThreshold.GetFloatValue();
                fAbsoluteTolerance = xSetup.AbsoluteTolerance.GetFloatValue();
                fRelativeTolerance = xSetup.RelativeTolerance.GetFloatValue();
                bParallelActive = xSetup.ParallelActive.GetBoolValue();
                fEpsilonOD = xSetup.EpsilonOD.GetFloatValue();
                iNPointsInDiskOD = xSetup.NPointsInDiskOD.GetIntValue();
                iDataToIncludeOD = (DataToIncludeEnum)(xSetup.DataToIncludeOD.GetIntValue());

                fEpsilonSS = xSetup.EpsilonSS.GetFloatValue();
                iNPointsInDiskSS = xSetup.NPointsInDiskSS.GetIntValue();
                iMaxNPoints = xSetup.MaxNPoints.GetIntValue();
                iDataToIncludeSS = (DataToIncludeEnum)(xSetup.DataToIncludeSS.GetIntValue());

                // OD runs before SS. A failure in OD jumps to FINALLY, so SS is skipped entirely.
                if (bActiveOD)
                {
                    // Passing false as the what-if flag makes OutlierDetection persist the point
                    // statuses, counts and max epsilon through UpdateOutlierDetectionResult.
                    sResult = OutlierDetection(xConfigObj, sDCRName, sWorkDir, bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance, fEpsilonOD, iNPointsInDiskOD, iDataToIncludeOD, ref xCallBackAgent, false, out xAOLDataSet, out lstTimeStamp);
                    if (sResult != "") goto FINALLY;


                    // Epsilon is formatted with the en-US culture so the SQL always uses a dot
                    // decimal separator; for example, 0.25 never becomes 0,25 under another thread
                    // culture. The data selection is written as its integer value re-read from
                    // Setup.
                    sQuery = string.Format("Update DCRuns Set WhatIfEpsilonOD = {0}, WhatIfNPointsInDiskOD = {1}, WhatIfDataToIncludeOD = {2} WHERE Name='{3}'",
                                                                  fEpsilonOD.ToString(AOLConstants.Culture_enUS),
                                                                  iNPointsInDiskOD,
                                                                  xSetup.DataToIncludeOD.GetIntValue(),
                                                                  EscapeSqlText(sDCRName));
                    sResult = xConfigObj.ExecuteNonQuery(Pw/*APCW*/, sQuery);
                    if (sResult != "") goto FINALLY;
                    // Each changed DCRuns column gets its own config timestamp. These are set only
                    // after the update has succeeded.
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_WHATIFEPSILONOD"), DateTime.Now.ToOADate());
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_WHATIFNPOINTSINDISKOD"), DateTime.Now.ToOADate());
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_WHATIFDATATOINCLUDEOD"), DateTime.Now.ToOADate());
                }

                if (bActiveSS)
                {
                    // The SS stage reuses the same out variables, overwriting the OD data set and
                    // timestamps. Neither is read again in this method.
                    sResult = SmartSampling(xConfigObj, sDCRName, sWorkDir, bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance, fEpsilonSS, iNPointsInDiskSS, iMaxNPoints, iDataToIncludeSS, ref xCallBackAgent, false, out xAOLDataSet, out lstTimeStamp);
                    if (sResult != "") goto FINALLY;


                    // Mirrors the OD update for the SS columns, including the column name spelled
                    // WahtIfMaxNPoints, which is the same column StartWhatIfODetectionSSampling
                    // reads.
                    sQuery = string.Format("Update DCRuns Set WhatIfEpsilonSS = {0}, WhatIfNPointsInDiskSS = {1}, WahtIfMaxNPoints = {2}, WhatIfDataToIncludeSS = {3} WHERE Name='{4}'",
                                                                      fEpsilonSS.ToString(AOLConstants.Culture_enUS),
                                                                      iNPointsInDiskSS,
                                                                      iMaxNPoints,
                                                                      xSetup.DataToIncludeSS.GetIntValue(),
                                                                      EscapeSqlText(sDCRName));
                    sResult = xConfigObj.ExecuteNonQuery(Pw/*APCW*/, sQuery);
                    if (sResult != "") goto FINALLY;
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_WHATIFEPSILONSS"), DateTime.Now.ToOADate());
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_WHATIFNPOINTSINDISKSS"), DateTime.Now.ToOADate());
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_WAHTIFMAXNPOINTS"), DateTime.Now.ToOADate());
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_WHATIFDATATOINCLUDESS"), DateTime.Now.ToOADate());
                }
            }
            catch (System.Exception e)
            {
                sResult = e.Message + "\r\n" + e.StackTrace;
            }


            // All exits converge here so the distance database is detached whether the run
            // succeeded, failed or did nothing.
            FINALLY: ;

            //<<<<<<<<<<<<<<<<<<<<<<<<<<< IMPORTANT CHANGE to detach DB<<<<<<<<<<<<<<<<<<<<<<<<<<
            SQLDBUtils.DetachDBAfterCNClosureAndConfirmByProjectNameDataFilePathName(AppContentBase.ProjectName,
            sDataFilePath);
            //^^^^^^^^^^^^^^^^^^^^^^^^^^^^ IMPORTANT CHANGE to detach DB^^^^^^^^^^^^^^^^^^^^^^

            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }



        /// <summary>
        /// Pipeline steps: load normalized values and timestamps, build the point set, extend
        /// stored distances if epsilon grew, load neighbours within epsilon, classify with
        /// ODUtils.DetectOutlier, and optionally persist. On success, xAOLDataSet holds the
        /// classified points and lstTimeStampResult holds timestamps indexed by point key. On
        /// failure, the timestamp list stays empty.
        /// </summary>
        public string OutlierDetection(IAOLConfig xConfigObj/*NOCLT*/, string sDCRName, string sWorkDir, bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance
                                , float fEpsilonOD, int iNPointsInDiskOD, DataToIncludeEnum iDataToIncludeOD
                                , ref ICallBackAgent xCallBackAgent, bool bRunWhatIf, out AOLDataSet xAOLDataSet, out List<string> lstTimeStampResult)
        {
            string sResult = "";
            string sQuery;
            SqlConnection cn = null;
            List<string> lstTimeStamp;
            string sDistanceDataFilePath;
            float fOldMaxEpsilon;

            // Both outs are set up front so they are defined on every exit path.
            xAOLDataSet = null;
            lstTimeStampResult = new List<string>();

            try
            {
                string sConditionedDataSetFolderPath = Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName);
                sDistanceDataFilePath = Path.Combine(sConditionedDataSetFolderPath, FileNames.DistanceDataFileName);
                string sDataSetListFilePath = Path.Combine(sConditionedDataSetFolderPath, "ConditionedDataSetList.txt");
                List<List<float>> lstNormalizedTagValueList;
                List<string> lstTagName;

                // InitializeDistanceDB may return empty lists. Each list is then read from the
                // database below, once the connection is open.
                sResult = InitializeDistanceDB(NormalizationPurposeEnum.ODetection, sDCRName, sWorkDir, bParallelActive, fNormalizationThreshold,
                                        fAbsoluteTolerance, fRelativeTolerance, iDataToIncludeOD, out lstNormalizedTagValueList, out lstTimeStamp, out lstTagName);
                if (sResult != "") goto FINALLY;

                // The enum's integer value indexes the parallel name lists in SQLDBUtils. The
                // order of DataToIncludeEnum must match the order of those lists.
                int iDataToInclude = (int)(iDataToIncludeOD);

                string sNormalizedTableName = SQLDBUtils.m_NormalizedTableNameList[iDataToInclude];
                string sDistanceTableName = SQLDBUtils.m_DistanceTableNameList[iDataToInclude];

                string sMaxEpsilonFieldName = SQLDBUtils.m_MaxEpsilonFieldNameList[iDataToInclude];

                // The connection opened here is closed in FINALLY on every path.
                sResult = SQLDBUtils.ConnectToDBByProjectNameDCRNameDataFilePathName(AppContentBase.ProjectName, sDCRName, sDistanceDataFilePath, out cn);
                if (sResult != "") goto FINALLY;

                // Reads the largest epsilon for which distances are already stored for this data
                // selection. The column name comes from the list indexed above.
                sQuery = "SELECT " + sMaxEpsilonFieldName + " FROM DCRuns WHERE Name='" + EscapeSqlText(sDCRName) + "'";
                fOldMaxEpsilon = (float)(xConfigObj.GetConfigInfo(Pw/*APCW*/, sQuery));

                // The fallback reads run only when InitializeDistanceDB returned an empty list, so
                // data already in memory is not loaded twice.
                if (lstTimeStamp.Count == 0)
                {
                    sResult = GetTimestampListFromDB(cn, sWorkDir, iDataToIncludeOD, out lstTimeStamp);
                    if (sResult != "") goto FINALLY;
                }

                if (lstTagName.Count == 0)
                {
                    sResult = GetTagNameListFromDB(cn, sWorkDir, iDataToIncludeOD, out lstTagName);
                    if (sResult != "") goto FINALLY;
                }

                if (lstNormalizedTagValueList.Count == 0)
                {
                    sResult = GetNormalizedDataFromDB(cn, iDataToIncludeOD, sWorkDir, out lstNormalizedTagValueList);
                    if (sResult != "") goto FINALLY;
                }

                // Builds one DataPoint per timestamp. Its dictionary key is the timestamp's index,
                // which every later step relies on.
                sResult = DataToObject(lstTagName, lstTimeStamp, lstNormalizedTagValueList, out xAOLDataSet);
                if (sResult != "") goto FINALLY;


                // Distances are computed only when the requested epsilon is larger than what is
                // stored. Example: stored 0.5 and requested 0.8 computes the missing range from
                // 0.5; requested 0.3 reuses the existing table.
                if (fEpsilonOD > fOldMaxEpsilon)
                {
                    sResult = CalculateDistances(xAOLDataSet, cn, sWorkDir, bParallelActive, iDataToIncludeOD, fEpsilonOD, fOldMaxEpsilon, ref xCallBackAgent);
                    if (sResult != "") goto FINALLY;
                }

                // Fills each point's neighbour-distance dictionary with pairs inside epsilon.
                // DetectOutlier then uses these together with iNPointsInDiskOD.
                sResult = SetPointsInDisc(xAOLDataSet, cn, sWorkDir, iDataToIncludeOD, fEpsilonOD);
                if (sResult != "") goto FINALLY;

                sResult = ODUtils.DetectOutlier(xAOLDataSet, fEpsilonOD, iNPointsInDiskOD);
                if (sResult != "") goto FINALLY;

                // Timestamps are copied to the out list only after classification succeeds.
                lstTimeStampResult.AddRange(lstTimeStamp);

                // The what-if flag is the only thing deciding whether the file and the DCRuns
                // table are changed.
                if (!bRunWhatIf)
                {
                    sResult = UpdateOutlierDetectionResult(xConfigObj, sDCRName, fEpsilonOD, fOldMaxEpsilon, iDataToIncludeOD, lstTimeStamp, xAOLDataSet);
                    if (sResult != "") goto FINALLY;

                }
            }
            catch (System.Exception e)
            {
                sResult = e.Message + "\r\n" + e.StackTrace;
            }

            FINALLY: ;

            // Runs after success and after every failure. The true argument is passed on every
            // path.
            SQLDBUtils.CloseDBConnection(ref cn, true);


            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }

        /// <summary>
        /// Persists an OD result in three steps. It writes B/C/O/U per timestamp into field 6 of
        /// ConditionedDataSetList.txt, stores the border, core and outlier counts in DCRuns, and
        /// raises the stored max epsilon for this data selection when the new epsilon is larger.
        /// </summary>
        private string UpdateOutlierDetectionResult(IAOLConfig xConfigObj, string sDCRName, float fEpsilonOD, float fOldMaxEpsilon, DataToIncludeEnum iDataToIncludeOD, List<string> lstTimeStamp, AOLDataSet xAOLDataSet)
        {
            string sResult = "";
            DataPoint xDataPoint = null;
            Dictionary<string, string> dicTimeStampResult = new Dictionary<string, string>();

            string sTimeStampResult = "";
            int iOutlierCount = 0;
            int iBorderCount = 0;
            int iCoreCount = 0;
            string sQuery = "";
            string sEpsilonFieldName = "";
            try
            {
                // Missing inputs return "" without touching the file or the database.
                if (lstTimeStamp == null) goto FINALLY;
                if ((null == xAOLDataSet) || (xAOLDataSet.m_dicKeyDataPoint == null)) goto FINALLY;
                foreach (int ii in xAOLDataSet.m_dicKeyDataPoint.Keys)
                {
                    xDataPoint = xAOLDataSet.m_dicKeyDataPoint[ii];

                    if (xDataPoint.m_DataPointType == DataPointTypeEnum.Border)
                    {
                        iBorderCount++;
                        sTimeStampResult = "B";
                    }
                    else if (xDataPoint.m_DataPointType == DataPointTypeEnum.Core)
                    {
                        iCoreCount++;
                        sTimeStampResult = "C";
                    }
                    else if (xDataPoint.m_DataPointType == DataPointTypeEnum.Outlier)
                    {
                        iOutlierCount++;
                        sTimeStampResult = "O";
                    }
                    else sTimeStampResult = "U";
                    dicTimeStampResult[lstTimeStamp[ii]] = sTimeStampResult;
                }
                // With bUpdateAll false, lines whose timestamp is not in the map keep their
                // existing status in field 6.
                sResult = UpdateStatusToConditionedDataSetList(sDCRName, 6, dicTimeStampResult, false);
                if (sResult != "") goto FINALLY;

                sQuery = string.Format("Update DCRuns Set Nborder = {0}, Ncore = {1}, Noutlier = {2} WHERE Name='{3}'", iBorderCount, iCoreCount, iOutlierCount, EscapeSqlText(sDCRName));
                sResult = xConfigObj.ExecuteNonQuery(Pw/*APCW*/, sQuery);
                if (sResult != "") goto FINALLY;
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_NBORDER"), DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_NCORE"), DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_NOUTLIER"), DateTime.Now.ToOADate());

                // Uses the same comparison as OutlierDetection, so the stored max is raised
                // exactly when new distances were calculated up to fEpsilonOD.
                if (fEpsilonOD > fOldMaxEpsilon)
                {
                    // Each data selection has its own max-epsilon column and its own config
                    // timestamp name. The two are set together so they always refer to the same
                    // field.
                    if (iDataToIncludeOD == DataToIncludeEnum.All)
                    {
                        sQuery = string.Format("Update DCRuns Set MaxEpsilonAll = {0} WHERE Name='{1}'", fEpsilonOD.ToString(AOLConstants.Culture_enUS), EscapeSqlText(sDCRName));
                        sEpsilonFieldName = "DCRUNS_MAXEPSILONALL";
                    }
                    else if (iDataToIncludeOD == DataToIncludeEnum.PerDay)
                    {
                        sQuery = string.Format("Update DCRuns Set MaxEpsilonPerDay = {0} WHERE Name='{1}'", fEpsilonOD.ToString(AOLConstants.Culture_enUS), EscapeSqlText(sDCRName));
                        sEpsilonFieldName = "DCRUNS_MAXEPSILONPERDAY";
                    }
                    else if (iDataToIncludeOD == DataToIncludeEnum.PerHour)
                    {
                        sQuery = string.Format("Update DCRuns Set MaxEpsilonPerHour = {0} WHERE Name='{1}'", fEpsilonOD.ToString(AOLConstants.Culture_enUS), EscapeSqlText(sDCRName));
                        sEpsilonFieldName = "DCRUNS_MAXEPSILONPERHOUR";
                    }
                    sResult = xConfigObj.ExecuteNonQuery(Pw/*APCW*/, sQuery);
                    if (sResult != "") goto FINALLY;
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex(sEpsilonFieldName), DateTime.Now.ToOADate());
                }
            }
            catch (System.Exception e)
            {
                sResult = e.Message + "\r\n" + e.StackTrace;
            }

            FINALLY: ;

            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }

        /// <summary>
        /// Persists an SS result in the same pattern as the OD update. It writes E/I into field 7
        /// of ConditionedDataSetList.txt, stores the excluded and kept counts, and raises the max
        /// epsilon for the data selection when fEpsilonSS exceeds the stored value. Example: 5
        /// points with 2 excluded store NExcludedBySS=2 and NKeptBySS=3.
        /// </summary>
        private string UpdateSmartSmapingResult(IAOLConfig xConfigObj, string sDCRName, float fEpsilonSS, float fOldMaxEpsilon, DataToIncludeEnum iDataToIncludeSS, List<string> lstTimeStamp, AOLDataSet xAOLDataSet)
        {
            string sResult = "";
            Dictionary<string, string> dicTimeStampResult = new Dictionary<string, string>();

            bool bExcludedForSSampling = false;
            int iExcludedForSSampling = 0;
            int iKept = 0;
            string sQuery = "";
            string sEpsilonFieldName = "";

            try
            {
                // Missing inputs return "" with nothing written.
                if (lstTimeStamp == null) goto FINALLY;
                if ((null == xAOLDataSet) || (xAOLDataSet.m_dicKeyDataPoint == null)) goto FINALLY;
                foreach (KeyValuePair<int, DataPoint> pair in xAOLDataSet.m_dicKeyDataPoint)
                {
                    bExcludedForSSampling = pair.Value.ExcludedForSSampling;
                    if (bExcludedForSSampling) iExcludedForSSampling++;
                    else iKept++;
                    dicTimeStampResult[lstTimeStamp[pair.Key]] = bExcludedForSSampling ? "E" : "I";
                }

                // Field index 7 holds the SS status. The OD status in field 6 is left as it is.
                sResult = UpdateStatusToConditionedDataSetList(sDCRName, 7, dicTimeStampResult, false);
                if (sResult != "") goto FINALLY;

                sQuery = string.Format("Update DCRuns Set NExcludedBySS = {0}, NKeptBySS = {1} WHERE Name='{2}'", iExcludedForSSampling, iKept, EscapeSqlText(sDCRName));
                sResult = xConfigObj.ExecuteNonQuery(Pw/*APCW*/, sQuery);
                if (sResult != "") goto FINALLY;
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_NEXCLUDEDBYSS"), DateTime.Now.ToOADate());
                AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_NKEPTBYSS"), DateTime.Now.ToOADate());

                // Mirrors the OD update, so whichever stage used the larger epsilon leaves that
                // value as the stored maximum for the shared distance table.
                if (fEpsilonSS > fOldMaxEpsilon)
                {
                    if (iDataToIncludeSS == DataToIncludeEnum.All)
                    {
                        sQuery = string.Format("Update DCRuns Set MaxEpsilonAll = {0} WHERE Name='{1}'", fEpsilonSS.ToString(AOLConstants.Culture_enUS), EscapeSqlText(sDCRName));
                        sEpsilonFieldName = "DCRUNS_MAXEPSILONALL";
                    }
                    else if (iDataToIncludeSS == DataToIncludeEnum.PerDay)
                    {
                        sQuery = string.Format("Update DCRuns Set MaxEpsilonPerDay = {0} WHERE Name='{1}'", fEpsilonSS.ToString(AOLConstants.Culture_enUS), EscapeSqlText(sDCRName));
                        sEpsilonFieldName = "DCRUNS_MAXEPSILONPERDAY";
                    }
                    else if (iDataToIncludeSS == DataToIncludeEnum.PerHour)
                    {
                        sQuery = string.Format("Update DCRuns Set MaxEpsilonPerHour = {0} WHERE Name='{1}'", fEpsilonSS.ToString(AOLConstants.Culture_enUS), EscapeSqlText(sDCRName));
                        sEpsilonFieldName = "DCRUNS_MAXEPSILONPERHOUR";
                    }
                    sResult = xConfigObj.ExecuteNonQuery(Pw/*APCW*/, sQuery);
                    if (sResult != "") goto FINALLY;
                    AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex(sEpsilonFieldName), DateTime.Now.ToOADate());
                }
            }
            catch (System.Exception e)
            {
                sResult = e.Message + "\r\n" + e.StackTrace;
            }

            FINALLY: ;

            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }

        /// <summary>
        /// Rewrites one status field of every data line in ConditionedDataSetList.txt. The first
        /// three lines are copied unchanged. Each later non-empty line must have exactly 9
        /// semicolon-separated fields, with the timestamp in field 1. A malformed line aborts
        /// before anything is written, leaving the file unchanged.
        /// </summary>
        private string UpdateStatusToConditionedDataSetList(string sDCRName, int iFieldIndex, Dictionary<string, string> dicTimeStampResult, bool bUpdateAll)
        {
            string sResult = "";
            string sDataSetListContent = "";
            string[] arrLines = null;
            string[] arrLineFields = null;
            string sTimeStamp = "";
            string sLines = "";

            List<string> lstLine = new List<string>();

            try
            {
                sResult = GetConditionedDatasetListContent(sDCRName, out sDataSetListContent);
                if (sResult != "") goto FINALLY;

                // A blank file returns "" and is not rewritten.
                if (string.IsNullOrWhiteSpace(sDataSetListContent)) goto FINALLY;
                arrLines = sDataSetListContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                for (int iLine = 0; iLine < arrLines.Length; iLine++)
                {
                    if (iLine < 3) lstLine.Add(arrLines[iLine]);
                    else if (!string.IsNullOrEmpty(arrLines[iLine]))
                    {
                        arrLineFields = arrLines[iLine].Split(AOLConstants.CharArraySemicolon);
                        // The field count is checked before indexing, so iFieldIndex (6 or 7 from
                        // the callers) is always within range.
                        if (arrLineFields.Length != 9)
                        {
                            sResult = string.Format(Resources.LineContainsFieldsNotAsExpected, arrLines[iLine], arrLineFields.Length.ToString(), 9);
                            goto FINALLY;
                        }
                        sTimeStamp = arrLineFields[1];
                        // Example with iFieldIndex 6 and map {ts1:"O"}: a line whose field 1 is
                        // ts1 gets field 6 set to "O". A line with ts2 stays unchanged, unless
                        // bUpdateAll is true, in which case its field 6 becomes "U".
                        if (!dicTimeStampResult.ContainsKey(sTimeStamp))
                        {
                            if (bUpdateAll)
                            {
                                arrLineFields[iFieldIndex] = "U";
                                lstLine.Add(string.Join(AOLConstants.StringSemicolon, arrLineFields));
                            }
                            else lstLine.Add(arrLines[iLine]);
                        }
                        else
                        {
                            arrLineFields[iFieldIndex] = dicTimeStampResult[sTimeStamp];
                            lstLine.Add(string.Join(AOLConstants.StringSemicolon, arrLineFields));
                        }
                    }
                }
                // Lines are joined with CRLF and the whole file is replaced, so the write is the
                // only step that changes it.
                sLines = string.Join("\r\n", lstLine);
                sResult = FileFolderUtils.PutFileContent(Path.Combine(Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName), "ConditionedDataSetList.txt"), sLines);
                if (sResult.Length > 0) goto FINALLY;
            }
            catch (System.Exception e)
            {
                sResult = e.Message + "\r\n" + e.StackTrace;
            }

        FINALLY: ;

            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }

        /// <summary>
        /// Turns tag-major value lists into points. lstNormalizedTagValueList[tag][point] holds
        /// each value. Example: 2 tags and 3 timestamps give point 1 the values [list[0][1],
        /// list[1][1]]. The point's key and CaseID are both its index in lstTimeStamp. An inner
        /// list shorter than the timestamp list throws, and the exception is returned as an error.
        /// </summary>
        private string DataToObject(List<string> lstTagName, List<string> lstTimeStamp, List<List<float>> lstNormalizedTagValueList, out AOLDataSet xAOLDataSet)
        {
            string sResult = "";
            DataPoint xDataPoint;
            xAOLDataSet = null;

            try
            {
                xAOLDataSet = new AOLDataSet();

                // Tag names are added first. Their count later scales the epsilon threshold in
                // SetPointsInDisc.
                xAOLDataSet.m_lstName.AddRange(lstTagName);

                for (int iDataPoint = 0; iDataPoint < lstTimeStamp.Count; iDataPoint++)
                {
                    xDataPoint = new DataPoint();
                    for (int iTag = 0; iTag < lstTagName.Count; iTag++)
                    {
                        xDataPoint.m_lstValue.Add(lstNormalizedTagValueList[iTag][iDataPoint]);
                    }
                    xDataPoint.CaseID = iDataPoint;
                    xAOLDataSet.m_dicKeyDataPoint.Add(iDataPoint, xDataPoint);
                }

                // SetPIDXList is called only after every point has been added, so it sees the
                // complete set.
                sResult = xAOLDataSet.SetPIDXList();
                if (sResult != "") goto FINALLY;
            }
            catch (System.Exception e)
            {
                sResult = e.Message + "\r\n" + e.StackTrace;
            }

            FINALLY: ;

            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }

        /// <summary>
        /// Exports every stored pair whose Distance is within the epsilon threshold for this data
        /// selection to a semicolon-separated text file. It then reads the file back and records
        /// each pair in both points' m_dicFKeyDistance. RIDX and CIDX must be keys of xAOLDataSet;
        /// an unknown index throws and is returned as an error.
        /// </summary>
        private string SetPointsInDisc(AOLDataSet xAOLDataSet, SqlConnection cn, string sWorkDir, DataToIncludeEnum iDataToInclude, float fEpsilon)
        {
            string sResult = "";

            try
            {
                int iDataPointCount = xAOLDataSet.m_dicKeyDataPoint.Count;

                string sFilePath;
                string sFileContent;
                string sQuery;
                string sDistanceTableName;
                string[] arrLines;
                string[] arrFields;
                int ridx, cidx;
                float fDistance;
                float fEpsilonSquare;
                int iNTags = xAOLDataSet.m_lstName.Count;
                // The threshold is epsilon squared times the tag count. Example: epsilon 0.5 with
                // 4 tags gives 0.25 * 4 = 1.0, and rows with Distance <= 1.0 are exported.
                fEpsilonSquare = fEpsilon * fEpsilon * iNTags;
                int iDataToIncludeIndex = (int)iDataToInclude;
                sFilePath = Path.Combine(sWorkDir, SQLDBUtils.m_DistanceFileNameList[iDataToIncludeIndex]);
                sDistanceTableName = SQLDBUtils.m_DistanceTableNameList[iDataToIncludeIndex];

                // Deleting the previous export first means the existence check below cannot pick
                // up a stale file from an earlier run.
                if (File.Exists(sFilePath)) File.Delete(sFilePath);

                // The threshold is written with the en-US culture so the SQL literal uses a dot
                // decimal separator.
                sQuery = "SELECT RIDX, CIDX, Distance FROM " + string.Format("[{0}].[dbo].[{1}]", cn.Database, sDistanceTableName) +
                                " WHERE Distance <=" + fEpsilonSquare.ToString(AOLConstants.Culture_enUS) + " ORDER BY RIDX, CIDX";
                sResult = SQLDBUtils.ExecuteExportTableInfo2TxtFile(cn, sQuery, sFilePath, AOLConstants.StringSemicolon, "");
                if (sResult.Length > 0) goto FINALLY;
                if (!File.Exists(sFilePath))
                {
                    sResult = string.Format(Resources.FileDoesNotExist, sFilePath);
                    goto FINALLY;
                }

                if (!FileFolderUtils.GetFileContent(sFilePath, out sFileContent))
                {
                    sResult = string.Format(Resources.FailedToGetContentFromFile, sFilePath);
                    goto FINALLY;
                }

                // An empty export means no pairs fall within epsilon. This returns "" and leaves
                // the points without neighbours.
                if (string.IsNullOrWhiteSpace(sFileContent)) goto FINALLY;
                arrLines = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                for (int iLine = 0; iLine < arrLines.Length; iLine++)
                {
                    if (!string.IsNullOrWhiteSpace(arrLines[iLine]))
                    {
                        arrFields = arrLines[iLine].Split(AOLConstants.CharArraySemicolon);
                        // Each line must be exactly RIDX;CIDX;Distance. Any other shape aborts
                        // with an error.
                        if (arrFields.Length != 3)
                        {
                            sResult = string.Format(Resources.LineContainsFieldsNotAsExpected, arrLines[iLine], arrFields.Length.ToString(), 3);
                            goto FINALLY;
                        }

                        ridx = int.Parse(arrFields[0]);
                        cidx = int.Parse(arrFields[1]);
                        // Parsed with en-US to match the separator used when the threshold was
                        // written.
                        fDistance = float.Parse(arrFields[2], NumberStyles.Any, AOLConstants.Culture_enUS);
                        // Each pair is stored on both points so the neighbour lookup is symmetric.
                        // If the same pair appears again, the first distance is kept and the
                        // repeat is ignored.
                        if (!xAOLDataSet.m_dicKeyDataPoint[ridx].m_dicFKeyDistance.ContainsKey(cidx))
                        {
                            xAOLDataSet.m_dicKeyDataPoint[ridx].m_dicFKeyDistance.Add(cidx, fDistance);
                        }
                        if (!xAOLDataSet.m_dicKeyDataPoint[cidx].m_dicFKeyDistance.ContainsKey(ridx))
                        {
                            xAOLDataSet.m_dicKeyDataPoint[cidx].m_dicFKeyDistance.Add(ridx, fDistance);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                sResult = e.Message + "\r\n" + e.StackTrace;
            }

            FINALLY: ;

            if (sResult != "") sResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();

            return sResult;
        }

    }
}

/*
 * Static routines that work on the configuration database and on the per-tag raw value text files.
 * Each returns an empty string on success or an error message, and the shared ExitRoutine block
 * appends the class and method name to any error. Database calls go through SQLDBUtils, inside
 * m_cnCfgDBSQLLockObject whenever the shared GetCfgDBCn connection is used, and each change to
 * Tags or Setup is followed by a config timestamp update through AOLSystemHelper. The pattern
 * search reads its settings from the database, loads raw tag files, filters them with
 * TimeSeriesUtils and matches them with PSearchUtils. The historian import parses incoming text,
 * derives an overall time range to reset the global first and last timestamps, then merges values
 * into each tag file while keeping TimestampOnplotClass and RawDataPositionCache in step.
 */
using APSERVERDLLLib;
using AOLUtils;
using AOLLocalization.Properties;
using AOLBDUtils;
using SChar = System.Char;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;


namespace AOLConfigDLL
{
public partial class ConfigDLLAppContent : ClientAppContent
{
    public static string UpdateDBForImportOfAverageDatasets(System.Data.SqlClient.SqlConnection cn, double dAveragePeriodInHours)
    {
        // Works on the connection the caller passes in, not on GetCfgDBCn. Every failure jumps to
        // ExitRoutine. Updates that already ran before a failure are not rolled back here.
        string rStr = "";
        try
        {
            int iAveragePeriodInMinutes;
            string strCmd;

            // Turns the hour value into whole minutes. A non-empty return means the value was
            // rejected, and nothing in the database is touched.
            rStr = NumericalUtils.AveragePeriodDoubleToInt(dAveragePeriodInHours, out iAveragePeriodInMinutes);
            if (rStr != "") { goto ExitRoutine; }

            const string TT_ANALOG = "1";
            const string TT_EQP_Q = "3";
            const string TT_EQP_NON_Q = "4";
            // A zero period switches averaging off for every tag row, because this UPDATE has no
            // WHERE clause.
            if (iAveragePeriodInMinutes == 0)
            {
                strCmd = "UPDATE Tags SET AveragePeriod=0, AveragePeriodUserEntered=0";
                rStr = SQLDBUtils.ExecuteNonQuery(cn, strCmd);
                if (rStr.Length > 0) { goto ExitRoutine; }
            }
            else
            {
                // With a period of 30 minutes this builds "UPDATE Tags SET AveragePeriod=30,
                // AveragePeriodUserEntered=1 WHERE TagType=1 OR TagType=3 OR TagType=4". The tag
                // type codes are spliced in as text constants.
                strCmd = "UPDATE Tags SET AveragePeriod=" + iAveragePeriodInMinutes.ToString() +
                         ", AveragePeriodUserEntered=1 WHERE TagType=" + TT_ANALOG +
                         " OR TagType=" + TT_EQP_Q + " OR TagType=" + TT_EQP_NON_Q;
                rStr = SQLDBUtils.ExecuteNonQuery(cn, strCmd);
                if (rStr.Length > 0) { goto ExitRoutine; }

                // This WHERE is the exact complement of the previous one, so each row with a
                // TagType gets either the period or zero. Under SQL comparison rules, rows whose
                // TagType is NULL match neither clause and keep their old values.
                strCmd = "UPDATE Tags SET AveragePeriod=0, AveragePeriodUserEntered=0" +
                         " WHERE TagType<>" + TT_ANALOG 
                         + " AND TagType<>" + TT_EQP_Q
                         + " AND TagType<>" + TT_EQP_NON_Q;
                rStr = SQLDBUtils.ExecuteNonQuery(cn, strCmd);
                if (rStr.Length > 0) { goto ExitRoutine; }
            }

            // The timestamp is stamped only after both period updates succeed. An error in either
            // one skips it.
            AOLSystemHelper.SetCfgTimeStampByIndex(
                          AOLSystemHelper.GetCfgTimeStampIndex("Tags_AveragePeriod"),
                          DateTime.Now.ToOADate());

            // The steady-state span, frozen-value flags and SSMaxBadValues are reset whatever the
            // averaging branch did. Each reset gets its own timestamp, so a failure partway leaves
            // the later timestamps unchanged.
            strCmd = "UPDATE Tags SET SSTimeSpan=0, SSTimeSpanUserEntered=0";
            rStr = SQLDBUtils.ExecuteNonQuery(cn, strCmd);
            if (rStr.Length > 0) { goto ExitRoutine; }

            AOLSystemHelper.SetCfgTimeStampByIndex(
                AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSTimeSpan"),
                DateTime.Now.ToOADate());

            strCmd = "UPDATE Tags SET BadFlagFrozenValues=0, BadFlagFrozenValuesUserEntered=0";
            rStr = SQLDBUtils.ExecuteNonQuery(cn, strCmd);
            if (rStr.Length > 0) { goto ExitRoutine; }

            AOLSystemHelper.SetCfgTimeStampByIndex(
                AOLSystemHelper.GetCfgTimeStampIndex("Tags_BadFlagFrozenValues"),
                DateTime.Now.ToOADate());

            strCmd = "UPDATE Setup SET SSMaxBadValues=0, SSMaxBadValuesUserEntered=0";
            rStr = SQLDBUtils.ExecuteNonQuery(cn, strCmd);
            if (rStr.Length > 0) { goto ExitRoutine; }

            AOLSystemHelper.SetCfgTimeStampByIndex(
                AOLSystemHelper.GetCfgTimeStampIndex("Setup_SSMaxBadValues"),
                DateTime.Now.ToOADate());
        }
        catch (Exception e)
        {
            // The caught exception's text and stack trace become the return value, and control
            // falls through to ExitRoutine.
            rStr = e.Message + "\r\n" + e.StackTrace;
        }
    // Reached both by goto and by normal completion. The routine suffix is added only when rStr
    // holds an error.
    ExitRoutine:
        if (rStr != "") { rStr += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString(); }
        return rStr;
    }
    //------------------------------------------------------------------------------------
    public static string ClearInitTag(string sPwIn, string sTID)
    {
        string rStr = "";
        try
        {
            // The password must match m_PwOnServer exactly under an invariant-culture comparison.
            // A null sPwIn throws here, and the catch turns that into the returned message.
            if (!sPwIn.Equals(m_PwOnServer, StringComparison.InvariantCulture))
            {
                // Format with no arguments returns the resource text as it is.
                rStr = string.Format(Resources.InvalidPassword);
                goto ExitRoutine;
            }

            int iTID;
            // The TID must parse as an int before it is used. Only the parsed number is written
            // into the SQL text.
            if (!int.TryParse(sTID, out iTID))
            {
                rStr = "Invalid TID: " + sTID;
                goto ExitRoutine;
            }

            string strCmd = "SELECT InitTag FROM Tags WHERE TID=" + iTID.ToString();
            object Value;
            // The shared config connection is used only while holding m_cnCfgDBSQLLockObject.
            lock(m_cnCfgDBSQLLockObject)
            {
                rStr = SQLDBUtils.GetConfigInfo(GetCfgDBCn(), strCmd, out Value);
            }
            if (rStr != "") { goto ExitRoutine; }

            int iValue;
            // If the stored value does not parse as an integer (for example empty text), or is
            // already 0, the method returns an empty string. In that case no update runs and the
            // timestamp is not touched.
            if (!int.TryParse(Value.ToString(), out iValue)) {goto ExitRoutine;}
            if (iValue == 0) { goto ExitRoutine; }

            // Clears the flag only for this TID. The lock is taken again because it was released
            // after the read.
            strCmd = "UPDATE Tags Set InitTag=0 WHERE TID=" + iTID.ToString();
            lock (m_cnCfgDBSQLLockObject)
            {
                rStr = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), strCmd);
            }
            // Stamps Tags_InitTag after the update so that readers of that timestamp see the
            // cleared flag. The stamp is set whatever the update returned, and rStr still carries
            // any update error.
            AOLSystemHelper.SetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_InitTag"),
                DateTime.Now.ToOADate());
        }
        catch (Exception e)
        {
            rStr = e.Message + "\r\n" + e.StackTrace;
        }
        ExitRoutine:
        if (rStr != "") { rStr += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString(); }
        return rStr;
    }
    //-----------------------------------------------------------------------------------
    public static string SearchPattern(string sPw, int iPatternID,
        out List<int> lstTID, 
        out List<string> lstTagName, 
        out List<DateTime> lstStartTime,
        out List<DateTime> lstEndTime,
        out List<List<Tuple<float,float,float,float,float>>> lstPSResultTupleList)
	{
        string rStr = "";
        System.Data.DataTable dtPatterns = null;
        System.Data.DataTable dtPatternTags = null;
        System.Data.DataTable dtSetup = null;

        // The out lists are created before any check, so every exit path returns non-null lists.
        // On a late failure, lstTID and lstTagName may already be filled while the result lists
        // are empty.
        lstTID = new List<int>();
        lstTagName = new List<string>();
        lstStartTime = new List<DateTime>();
        lstEndTime = new List<DateTime>();
        lstPSResultTupleList = new List<List<Tuple<float, float, float, float, float>>>();

        bool bOutputDiagnostic = false;
        try
        {
            // A plain string inequality, so this is an ordinal, case-sensitive password match.
            if (m_PwOnServer != sPw)
            {
                rStr = Resources.InvalidPassword;
                goto ExitRoutine;
            }

            string strCmd;
            string strPatternID = iPatternID.ToString();
            // All three reads share one lock so the shared connection is not used by another
            // thread in between.
            lock (m_cnCfgDBSQLLockObject)
            {
                strCmd = "SELECT NormalizationThreshold, AbsoluteTolerance, RelativeTolerance FROM Setup";
                rStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), strCmd, out dtSetup);
                if (rStr != "") { goto ExitRoutine; }

                strCmd = "SELECT Name, StartTime, EndTime FROM Patterns WHERE AutoID=" + strPatternID;
                rStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), strCmd, out dtPatterns);
                if (rStr != "") { goto ExitRoutine; }

                strCmd = "SELECT TagName, PatternTags.* FROM PatternTags INNER JOIN Tags ON PatternTags.TID=Tags.TID WHERE PatternID="
                    + strPatternID + " ORDER BY TagName";
                rStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), strCmd, out dtPatternTags);
                if (rStr != "") { goto ExitRoutine; }
            }

            if (rStr != "") { goto ExitRoutine;}
            // Only the first Setup row is used. An empty Setup table throws
            // IndexOutOfRangeException, which the catch reports. The float casts need the columns
            // to come back as single-precision values, otherwise they throw InvalidCastException.
            DataRow dr = dtSetup.Rows[0];

            float fNormalizationThreshold = (float)dr["NormalizationThreshold"];
            float fAbsoluteTolerance = (float)dr["AbsoluteTolerance"];
            float fRelativeTolerance = (float)dr["RelativeTolerance"];
                

            // Released and nulled early so the cleanup in ExitRoutine skips this table.
            dtSetup.Clear(); dtSetup.Dispose(); dtSetup = null;


            // An unknown pattern ID gives an empty table, and reading row 0 throws into the catch.
            dr = dtPatterns.Rows[0];

            string sPatternName = dr["Name"].ToString();
            // Times are stored as OLE Automation dates. The fraction is the time of day, so a
            // value ending in .25 is 06:00 on that day.
            double dStartTime = (double) dr["StartTime"];
            double dEndTime = (double) dr["EndTime"];
            DateTime optStartTime = DateTime.FromOADate(dStartTime);
            DateTime optEndTime = DateTime.FromOADate(dEndTime);

            dtPatterns.Clear(); dtPatterns.Dispose(); dtPatterns = null;


            // Parallel per-tag lists that share the index of lstTID and lstTagName, which follow
            // the ORDER BY TagName of the PatternTags query.
            List<float> lstLinearizationTolerance = new List<float>();
            List<float> lstSinglePointTolerance = new List<float>();
            List<float> lstPatternPaddingFlexibility = new List<float>();
            List<float> lstMaximumTimeRange = new List<float>();
            List<float> lstMinHorizontalScaleSimilarity = new List<float>();
            List<float> lstMinVerticalScaleSimilarity = new List<float>();
            List<float> lstMinQualitativeSimilarity = new List<float>();
            List<float> lstMinQuantitativeSimilarity = new List<float>();
            List<float> lstMinOverall = new List<float>();
            List<float> lstWeightHorizontalScale = new List<float>();
            List<float> lstWeightVerticalScale = new List<float>();
            List<float> lstWeightShapeQualitative = new List<float>();
            List<float> lstWeightShapeQuantitative = new List<float>();

            foreach (DataRow drPatternTag in dtPatternTags.Rows)
            {
                lstTID.Add((int)drPatternTag["TID"]);
                lstTagName.Add(drPatternTag["TagName"].ToString());

                lstLinearizationTolerance.Add((float)drPatternTag["LinearizationTolerance"]);
                lstSinglePointTolerance.Add((float)drPatternTag["SinglePointTolerance"]);
                lstPatternPaddingFlexibility.Add((float)drPatternTag["PatternPaddingFlexibility"]);
                lstMaximumTimeRange.Add((float)drPatternTag["MaximumTimeRange"]);
                lstMinHorizontalScaleSimilarity.Add((float)drPatternTag["MinHorizontalScaleSimilarity"]);
                lstMinVerticalScaleSimilarity.Add((float)drPatternTag["MinVerticalScaleSimilarity"]);
                lstMinQualitativeSimilarity.Add((float)drPatternTag["MinQualitativeSimilarity"]);
                lstMinQuantitativeSimilarity.Add((float)drPatternTag["MinQuantitativeSimilarity"]);
                lstMinOverall.Add((float)drPatternTag["MinOverall"]);
                lstWeightHorizontalScale.Add((float)drPatternTag["WeightHorizontalScale"]);
                lstWeightVerticalScale.Add((float)drPatternTag["WeightVerticalScale"]);
                lstWeightShapeQualitative.Add((float)drPatternTag["WeightShapeQualitative"]);
                lstWeightShapeQuantitative.Add((float)drPatternTag["WeightShapeQuantitative"]);
            }
            dtPatternTags.Clear(); dtPatternTags.Dispose(); dtPatternTags = null;


            List<List<TagRawDataPoint>> lstRaw = new List<List<TagRawDataPoint>>();
            for (int i = 0; i < lstTID.Count; i++)
            {
                // The raw file is ProjectPath\RawData\TagValues\<tag name with colons
                // replaced>.txt. A missing file for any tag stops the whole search.
                string strTagFilesName = lstTagName[i].Replace(":", AOLConstants.ColonReplacement);
                string sTopDir = AppContentBase.ProjectPath;
                string strFilePathName = Path.Combine(sTopDir, "RawData", "TagValues", strTagFilesName + ".txt");
                if (!File.Exists(strFilePathName))
                {
                    rStr = string.Format(Resources.FileDoesNotExist, strFilePathName);
                    goto ExitRoutine;
                }

                List<TagRawDataPoint> lstRawDataPoints = new List<TagRawDataPoint>();
                rStr = TagRawData.GetRawDataFromFile(strFilePathName, TagDataType.Float, ref lstRawDataPoints);
                if (rStr != "") { goto ExitRoutine;}

                lstRaw.Add(lstRawDataPoints);
            }


            List<int> lstStartIndex = new List<int>();
            List<int> lstEndIndex = new List<int>();
            for (int i = 0; i < lstTID.Count; i++)
            {
                int iStartIndex;
                // The window runs from the first raw point at or after the pattern start to the
                // last point at or before the pattern end. Both indices are positions in
                // lstRaw[i].
                rStr = AOLSort.BSearchForMatchOrNext(optStartTime, lstRaw[i], out iStartIndex);
                if (rStr != "") { goto ExitRoutine; }

                int iEndIndex;
                rStr = AOLSort.BSearchForMatchOrPrevious(optEndTime, lstRaw[i], out iEndIndex);
                if (rStr != "") { goto ExitRoutine; }

                // Any point in the window with quality "B" aborts the search, and the message
                // names the pattern, the tag and the point's time.
                for (int j = iStartIndex; j <= iEndIndex; j++)
                {
                    if (lstRaw[i][j].Qual == "B")
                    {
                        rStr = string.Format(Resources.ForDefinedPatternTagValueQualityIsBadAt, sPatternName,
                            lstTagName[i], lstRaw[i][j].TimeStamp.ToString(AOLTime.RawdataDTFormat));
                        goto ExitRoutine;
                    }
                }

                lstStartIndex.Add(iStartIndex);
                lstEndIndex.Add(iEndIndex);
            }


            //Data segments of identified tags are processed
            List<List<float>> lstYN = new List<List<float>>();
            List<List<short>> lstCharacteristicInt = new List<List<short>>();
            List<List<float>> lstK = new List<List<float>>();
            List<List<float>> lstB = new List<List<float>>();
            List<List<DateTime>> lstTimeStamp = new List<List<DateTime>>();
            List<List<PSResult>> lstPSResult = new List<List<PSResult>>();

            List<float> lstNormalized_i = null;
            List<DateTime> lstTimeStamp_i = null;
            List<short> lstTagTimeState_i = null;
            List<float> lstK_i = null;
            List<float> lstB_i = null;
            List<char> lstCharacteristic_i = null;
            string sPattern = null;
            int iPatternStartIndex = 0;
            int iPatternEndIndex = 0;
            List<PSResult> lstPSResult_i = null;
            for (int i = 0; i < lstRaw.Count; i++)
            {
                float fTolerance = lstSinglePointTolerance[i];
                // The linearization tolerance is passed squared, so a tolerance of 0.2 becomes
                // 0.04, while the single-point tolerance is passed unchanged.
                float fTolerance2 = lstLinearizationTolerance[i] * lstLinearizationTolerance[i];

                // The minimum of 10 points is checked against the whole raw file, not just the
                // pattern window.
                if (lstRaw[i].Count < 10)
                {
                    rStr = string.Format(Resources.TagContainsFewerThanDataPointsMoreDataPointsAreRequiredForPatternSearch, 
                                         lstTagName[i], 10.ToString());
                    goto ExitRoutine;
                }

                // The same ref variables are passed on every pass. Whatever lists they refer to
                // afterward are the ones added to lstYN, lstTimeStamp, lstCharacteristicInt, lstK
                // and lstB.
                rStr = TimeSeriesUtils.FilterNoiseForATag(lstTagName[i], 
                                                          fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance,
                                                          false, fTolerance2, fTolerance, lstRaw[i],
                                                          ref lstNormalized_i, ref lstTimeStamp_i, ref lstTagTimeState_i, ref lstK_i, ref lstB_i, ref lstCharacteristic_i);

                if (rStr != "") { goto ExitRoutine; }

                // These collections keep the tag order of lstTID, so index i refers to the same
                // tag throughout.
                lstYN.Add(lstNormalized_i);
                lstTimeStamp.Add(lstTimeStamp_i);
                lstCharacteristicInt.Add(lstTagTimeState_i);
                lstK.Add(lstK_i);
                lstB.Add(lstB_i);
                
                if (bOutputDiagnostic)
                {
                    //Diagnosis - start
                    List<string> lstFileInfo = new List<string>();
                    List<string> lstDiagnosisLines = new List<string>();
                    lstFileInfo.Add("Idx");
                    lstFileInfo.Add("Time");
                    lstFileInfo.Add("Value");
                    lstFileInfo.Add("Normalized");
                    lstFileInfo.Add("Quality");
                    lstFileInfo.Add("K");
                    lstFileInfo.Add("B");
                    lstFileInfo.Add("Char");

                    lstDiagnosisLines.Add(string.Join("\t", lstFileInfo));
                    for (int index = 0; index < lstTimeStamp_i.Count; index++)
                    {
                        lstFileInfo.Clear();
                        lstFileInfo.Add(index.ToString());
                        lstFileInfo.Add(lstTimeStamp_i[index].ToString());
                        lstFileInfo.Add(lstRaw[i][index].TheValue.ToString());
                        lstFileInfo.Add(lstNormalized_i[index].ToString());
                        lstFileInfo.Add(lstTagTimeState_i[index].ToString());
                        lstFileInfo.Add(lstK_i[index].ToString());
                        lstFileInfo.Add(lstB_i[index].ToString());
                        lstFileInfo.Add(lstCharacteristic_i[index].ToString());
                        lstDiagnosisLines.Add(string.Join("\t", lstFileInfo));
                    }

                    string result1 = string.Join("\r\n", lstDiagnosisLines);
                    //Diagnosis - stop
                }

                // One character per filtered point. The raw-window indices are applied to this
                // string, so its positions must line up with lstRaw[i].
                string characteristicStr = new string(lstCharacteristic_i.ToArray());

                // Cuts out the window, inclusive at both ends: a start of 100 and an end of 149
                // give Substring(100, 50). The formatted pattern comes back with start and end
                // offsets relative to that substring.
                rStr = AOLBDUtils.PSearchUtils.ToFormattedPattern(
                    characteristicStr.Substring(lstStartIndex[i], lstEndIndex[i] - lstStartIndex[i] + 1),
                    ref iPatternStartIndex, ref iPatternEndIndex, ref sPattern);
                if (rStr != "") { goto ExitRoutine; }

                float fPatternPaddingFlexibility = lstPatternPaddingFlexibility[i];
                float fMaximumTimeRange = lstMaximumTimeRange[i];
                float fWeightHorizontalScale = lstWeightHorizontalScale[i];
                float fWeightVerticalScale = lstWeightVerticalScale[i];
                float fWeightShapeQualitative = lstWeightShapeQualitative[i];
                float fWeightShapeQuantitative = lstWeightShapeQuantitative[i];
                float fMinHorizontalScaleSimilarity = lstMinHorizontalScaleSimilarity[i];
                float fMinVerticalScaleSimilarity = lstMinVerticalScaleSimilarity[i];
                float fMinQualitativeSimilarity = lstMinQualitativeSimilarity[i];
                float fMinQuantitativeSimilarity = lstMinQuantitativeSimilarity[i];
                float fMinOverall = lstMinOverall[i];

                // The offsets are made absolute by adding the window start. A window start of 100
                // with a pattern offset of 3 searches from position 103.
                rStr = AOLBDUtils.PSearchUtils.PatternSearch(characteristicStr, lstTimeStamp_i, lstNormalized_i,
                                lstTagTimeState_i, lstK_i, lstB_i,
                                sPattern, lstStartIndex[i] + iPatternStartIndex, lstStartIndex[i] + iPatternEndIndex,
                                fPatternPaddingFlexibility,
                                fMaximumTimeRange,
                                fWeightHorizontalScale,
                                fWeightVerticalScale,
                                fWeightShapeQualitative,
                                fWeightShapeQuantitative,
                                fMinHorizontalScaleSimilarity,
                                fMinVerticalScaleSimilarity,
                                fMinQualitativeSimilarity,
                                fMinQuantitativeSimilarity,
                                fMinOverall,
                                ref lstPSResult_i);
                if (rStr != "") { goto ExitRoutine; }

                // lstPSResult gets one result list per tag, in tag order.
                lstPSResult.Add(lstPSResult_i);
            }

            // Fills in the StartTime and EndTime of every match, using each tag's state list and
            // timestamps.
            rStr = AOLBDUtils.PSearchUtils.SetMatchStartEndTime(ref lstPSResult, lstCharacteristicInt, lstTimeStamp);
            if (rStr != "") { goto ExitRoutine; }
            
            // Match times are taken from the first tag's results only, which is the tag first by
            // name. A pattern with no tags leaves lstPSResult empty, so this access throws into
            // the catch.
            for (int i = 0; i < lstPSResult[0].Count; i++)
            {
                lstStartTime.Add(lstPSResult[0][i].StartTime);
                lstEndTime.Add(lstPSResult[0][i].EndTime);
            }


            // Builds one inner tuple list per tag, in the same order as lstTID.
            for (int i = 0; i < lstPSResult.Count; i++)
            {
                List<Tuple<float, float, float, float, float>> lstTuple = new List<Tuple<float, float, float, float, float>>();
                for (int j = 0; j < lstPSResult[i].Count; j++)
                {
                    // Tuple order is horizontal-scale, vertical-scale, qualitative, quantitative,
                    // then overall similarity.
                    lstTuple.Add(Tuple.Create(lstPSResult[i][j].HorizontalScaleSimilarity,
                             lstPSResult[i][j].VerticalScaleSimilarity,
                             lstPSResult[i][j].QualitativeSimilarity,
                             lstPSResult[i][j].QuantitativeSimilarity,
                             lstPSResult[i][j].OverallSimilarity));
                }
                lstPSResultTupleList.Add(lstTuple);
            }
		}
	    catch ( Exception e )
		{
			rStr = e.Message + "\r\n" + e.StackTrace;
		}

	// Disposes any table that was not already released on the success path, so an early goto or an
	// exception leaves none behind.
	ExitRoutine:

        if (dtPatterns != null) { dtPatterns.Clear(); dtPatterns.Dispose(); dtPatterns = null; }
        if (dtPatternTags != null) { dtPatternTags.Clear(); dtPatternTags.Dispose(); dtPatternTags = null; }
        if (dtSetup != null) { dtSetup.Clear(); dtSetup.Dispose(); dtSetup = null; }

        if (rStr != "") { rStr += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString(); }

      return rStr;
    }

    //--------------------------------------------------------------------------------
    public static string ConvertHistorianDataToExcelData(Dictionary<string, List<HistorianValueQuality>> dicTagTimeValueMap,
                                                         out AOLUtils.ExcelDatasets dataSet)
    {
        string rStr = string.Empty;
        // dataSet is always non-null on return. With no values, or after an exception, it has no
        // heading.
        dataSet = new AOLUtils.ExcelDatasets();
        try
        {            
            List<HistorianValueQuality> lstValueQuality = new List<HistorianValueQuality>();
            // All values of all tags are pooled so that the range spans every tag.
            foreach (var pair in dicTagTimeValueMap)
            {
                lstValueQuality.AddRange(pair.Value);
            }
            if (lstValueQuality.Count > 0)
            {
                // Only the earliest and latest times are kept. Values at 08:00, 09:30 and 07:15
                // give a heading from 07:15 to 09:30, and the time of day is kept.
                var orderRawdatas = lstValueQuality.OrderBy(d => d.Time);
                DateTime endDt = orderRawdatas.Max(t => t.Time);
                DateTime startDt = orderRawdatas.Min(t => t.Time);
                AOLUtils.ExcelDatasetHeading heading = new ExcelDatasetHeading { StartDateTime = startDt,                                
                    EndDateTime = endDt
                };
                dataSet.m_lstExcelDatasetHeading.Add(heading);
            }                        

        }
        catch (Exception e)
        {
            rStr = e.Message + "\r\n" + e.StackTrace;
        }

        if (rStr.Length > 0) { rStr += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString(); }
        return rStr;
    }


    //--------------------------------------------------------------------------------
    public static string SetHistorianTotagValueFiles(string importTagInfo, string importTagTimeValue)
    {
        string rStr = "";
        Dictionary<string, string> dicExistedTags = new Dictionary<string, string>();
        List<DateTime> timeStampList = new List<DateTime>();
        bool isFileExist = false;
        List<string> listStr = new List<string>();
        try
        {
            List<TagForPlantDataImport> importTagObjs = null;
            Dictionary<string, List<HistorianValueQuality>> dicTagTimeValueMap = null;


            // Parses both input strings into tag definitions and a tag-to-values map. If either
            // output is null, the method returns without writing anything and may return an empty
            // string.
            rStr = ConvertToHistorianData(importTagInfo, importTagTimeValue, out importTagObjs, out dicTagTimeValueMap);
            if ((rStr.Length > 0) || importTagObjs == null || dicTagTimeValueMap == null)
            {
                goto ExitRoutine;
            }


            AOLUtils.ExcelDatasets dataSet = new ExcelDatasets();
            rStr = ConvertHistorianDataToExcelData(dicTagTimeValueMap, out dataSet);
            if (rStr.Length > 0)
            {
                goto ExitRoutine;
            }
            // Global first and last timestamps are reset only when some value was imported, so the
            // heading exists.
            if (dataSet != null && dataSet.m_lstExcelDatasetHeading.Count > 0)
            {
                rStr = ResetGlobalirstLastTimeStamp(dataSet);
                if (rStr.Length > 0)
                {
                    goto ExitRoutine;
                }
            }


            // Names of tags that already exist. Membership decides whether a tag's existing file
            // is read and merged, or a new file is written.
            rStr = GetExistTagNames(out dicExistedTags);
            if ((rStr.Length > 0) || dicExistedTags == null)
            {
                goto ExitRoutine;
            }

            // Tag files live under ProjectTopDir\RawData\TagValues.
            string sTopDir = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues");

            
            // Loads the on-plot timestamp store before any tag changes it. It is saved again after
            // each tag's file is rewritten.
            rStr = TimestampOnplotClass.Read();
            if (rStr.Length > 0)
            {
                goto ExitRoutine;
            }

            string fileRawDataFromExcelNoSSD;
            // The existence of this file, checked again for each tag, switches how imported values
            // are merged and whether their times are recorded.
            rStr = FileFolderUtils.Get_RawDataFromExcel_and_NoSSD_FilePathName(out fileRawDataFromExcelNoSSD);
            if (rStr.Length > 0)
            {
                goto ExitRoutine;
            }

            StringBuilder sb;
            // Tags in the value map with no definition that has the same name (case-sensitive
            // Equals) are skipped.
            foreach (var tagname in dicTagTimeValueMap.Keys)
            {
                sb = new StringBuilder();
                TagForPlantDataImport plantTag = importTagObjs.Find(t =>
                {
                    return t.TagName.Equals(tagname);
                });

                if (plantTag != null)
                {
                    // Each tag's read, merge and rewrite happens under _objLocked. A goto out of
                    // the block releases the lock.
                    lock (_objLocked)
                    {

                        // Writes the five header lines: name, description, units, type and column
                        // titles. The existing-file reader skips exactly these five lines.
                        sb.Append(plantTag.TagName + "\r\n");
                        sb.Append(plantTag.Description + "\r\n");
                        sb.Append(plantTag.DcsImsUnits + "\r\n");
                        sb.Append(plantTag.TagType + "\r\n");
                        sb.Append("TimeStamp\tOnPlot\tQuality\tValue\r\n");
                        string strTagFilesName = plantTag.TagName;
                        string tag = strTagFilesName;

                        // Only the file name is adjusted. strTagFilesName keeps the original tag
                        // name for the dictionary lookups.
                        rStr = AOLUtils.FileNames.HandleSpecialChaInFileName(ref tag);
                        if (rStr.Length > 0)
                        {
                            goto ExitRoutine;
                        }

                        string strFilePathName = Path.Combine(sTopDir, tag + ".txt");                        
                        List<HistorianValueQuality> lstRec = dicTagTimeValueMap[tagname];

                        Dictionary<DateTime, string> dicSortedTimeStamp = new Dictionary<DateTime, string>();
                        List<DateTime> lstOrgYWith;
                        // For an existing tag, each data line is split on tabs into time, OnPlot
                        // and the rest. Lines with an unparseable time are dropped. A repeated
                        // timestamp makes Add throw into the catch. Times marked Y are gathered so
                        // they can be taken out of the on-plot store before the rewrite.
                        if (dicExistedTags.ContainsKey(strTagFilesName))
                        {
                            timeStampList.Clear();
                            string[] sarrLines = File.ReadAllLines(strFilePathName);
                            for (int i = 5; i < sarrLines.Length; i++)
                            {
                                string[] sarrSubParts = sarrLines[i].Split(AOLConstants.CharTabArray);
                                bool isOnPlot = string.Equals(sarrSubParts[1], "Y",
                                    StringComparison.InvariantCultureIgnoreCase) ? true : false;
                                DateTime tmpTime;
                                if (DateTime.TryParse(sarrSubParts[0], AOLTime.RawdataDTFormat, DateTimeStyles.None,
                                                            out tmpTime))
                                {
                                    if (isOnPlot)
                                        timeStampList.Add(tmpTime);
                                    dicSortedTimeStamp.Add(tmpTime, sarrLines[i].ToString() + AOLConstants.StringArrayNewLine[0]);
                                }                                
                            }

                        }
                        // A snapshot of the timestamps read from the file, taken before any
                        // imported value is merged in.
                        lstOrgYWith = dicSortedTimeStamp.Keys.ToList();
                        isFileExist = File.Exists(fileRawDataFromExcelNoSSD);
                        listStr.Clear();

                        foreach (var item in lstRec)
                        {
                            // Each new record has the form "<time>\tY\t<quality>\t3.14\r\n". The
                            // value is formatted in en-US culture, so the decimal separator is
                            // always a dot.
                            string value = item.Time.ToString(AOLTime.RawdataDTFormat) + "\tY\t" + item.Quality + "\t" + item.Value.ToString(AOLConstants.Culture_enUS) + "\r\n";

                            // When the file from the previous step exists, each imported value
                            // replaces or adds its timestamp directly, and its formatted time is
                            // collected for that file.
                            if (isFileExist)
                            {
                                dicSortedTimeStamp[item.Time] = value;
                                listStr.Add(item.Time.ToString(AOLTime.RawdataDTFormat));
                            }
                            else
                            {
                                // Without that file, replacing an existing timestamp also turns on
                                // the line before it. For stored times [t0, t1, t2], a new value
                                // at t2 changes every "N" to "Y" in t1's line. A value at t0 has
                                // no earlier line to change.
                                if (dicSortedTimeStamp.ContainsKey(item.Time))
                                {
                                    int previousIndex = lstOrgYWith.IndexOf(item.Time);
                                    if (previousIndex >= 1)
                                    {
                                        int oldIndex = previousIndex - 1;
                                        DateTime tempTime = lstOrgYWith[oldIndex];

                                        if (dicSortedTimeStamp.ContainsKey(tempTime))
                                        {
                                            dicSortedTimeStamp[tempTime] = dicSortedTimeStamp[tempTime].Replace("N", "Y");
                                        }
                                    }
                                    dicSortedTimeStamp[item.Time] = value;
                                }
                                else
                                {
                                    dicSortedTimeStamp.Add(item.Time, value);
                                }
                            }
                        }
                        // Sorting is deferred until the write loop enumerates it, so the file
                        // comes out in timestamp order.
                        var orderOb = dicSortedTimeStamp.OrderBy(objDic =>
                                   {
                                       return objDic.Key;
                                   });
                        // For an existing tag, the old file is deleted, and its earlier on-plot
                        // times are removed from the store and saved before the file is written
                        // again.
                        if (dicExistedTags.ContainsKey(strTagFilesName))
                        {
                            File.Delete(strFilePathName);

                            TimestampOnplotClass.MinusTimeStamp(timeStampList.ToArray());
                            TimestampOnplotClass.Save();
                        }
                        // OpenOrCreate followed by SetLength(0) always starts from an empty file.
                        // Non-normal attributes, such as read-only, are reset first.
                        using (FileStream fs = new FileStream(strFilePathName, FileMode.OpenOrCreate))
                        {
                            if (File.GetAttributes(strFilePathName) != FileAttributes.Normal)
                            {
                                File.SetAttributes(strFilePathName, FileAttributes.Normal);
                            }
                            fs.SetLength(0);
                            int i = 0;
                            using (StreamWriter sw = new StreamWriter(fs))
                            {
                                // sb already holds the header, so the first chunk written contains
                                // it. Records are written in batches of 1000: 2500 records are
                                // written at counts 1000 and 2000, and the last 500 after the
                                // loop.
                                foreach (var kvPair in orderOb)
                                {
                                    i++;
                                    sb.Append(kvPair.Value.ToString());

                                    // A 'Y' at QualityFieldStartPosition in the line registers
                                    // that timestamp as on-plot for this tag. On failure, goto
                                    // leaves the using blocks, which disposes the streams with
                                    // only part of the file written.
                                    if (kvPair.Value[QualityFieldStartPosition] == 'Y')
                                    {
                                        rStr = TimestampOnplotClass.AddTimeStamp(tagname, kvPair.Key);
                                        if (rStr.Length > 0)
                                            goto ExitRoutine;
                                    }

                                    if (i >= 1000)
                                    {
                                        i = 0;

                                        //Write the new value record with a new line character
                                        sw.Write(sb.ToString());
                                        sb.Clear();
                                    }
                                }
                                if (sb.Length > 0)
                                {
                                    //Write the new value record with a new line character
                                    sw.Write(sb.ToString());
                                    sb.Clear();
                                }
                            }
                        }

                        // The on-plot store is saved after each tag so that it matches the file
                        // just written.
                        rStr = TimestampOnplotClass.Save();
                        if (rStr.Length > 0)
                        {
                            goto ExitRoutine;
                        }

                        // Cached raw-data positions are cleared once the file has been rewritten.
                        if ((RawDataPositionCache != null))
                        {
                            RawDataPositionCache.Clear();
                        }
                    }
                }
            }


            // Recorded times are appended to the file from the earlier path lookup only when that
            // file existed and times were recorded.
            if (isFileExist && listStr.Count > 0)
            {
                rStr = FileFolderUtils.AppendEndDateTimeListToFile(fileRawDataFromExcelNoSSD, listStr);
            }
            
        }
        catch (Exception e)
        {
            rStr = e.Message + "\r\n" + e.StackTrace;
        }


    ExitRoutine:
        if (rStr.Length > 0) { rStr += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString(); }
        return rStr;
    }
    }
}

/*
 * Implements the distance and sampling stage of a data-conditioning run, plus upkeep of the shared
 * configuration database connection. SmartSampling drives the run. It loads or reads back tag
 * names, timestamps and normalized values, and builds a data set from them. When the requested
 * epsilon exceeds the largest one already stored for the run, it extends the pairwise distance
 * table in SQL Server. It then marks points in disc and samples. Distances are squared Euclidean
 * sums over tags that stop early once they pass a threshold, so later runs with a larger epsilon
 * resume only the unfinished pairs. Every routine returns an error string that is empty on
 * success, with the routine name appended on failure.
 */
using AOLBDUtils;
using AOLDUtilM;
using AOLLocalization.Properties;
using AOLUtils;
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.Diagnostics;

using SimulatorUtils;
using System.Threading.Tasks;

using System.Data.SqlClient;
using System.Reflection;
using System.Text;
using System.Globalization;

#region "This DLL is for all projects"

namespace AOLConfigDLL
{
	public partial class ConfigDLLAppContent: ClientAppContent
	{
		/// <summary>
		/// Reads normalized values back from the database, one inner list per tag (TIDX), holding
		/// every point's value in PIDX order. Rows (PIDX;TIDX;value) 0;0;a 1;0;b 0;1;c 1;1;d give
		/// [[a,b],[c,d]]. Returns "" on success or an error text.
		/// </summary>
		private string GetNormalizedDataFromDB(SqlConnection cn, DataToIncludeEnum iDataToInclude, string sWorkDir, 
				out List<List<float>> lstNormalizedTagValueList)
		{
			string sRet = "";

			lstNormalizedTagValueList = new List<List<float>>();
			try {
				// Any old export file is deleted first, so only this query's output is read back
				// below.
				string sFilePathName = Path.Combine(sWorkDir, SQLDBUtils.m_NormalizedFileNameList[(int)iDataToInclude]);
				string sTableName = SQLDBUtils.m_NormalizedTableNameList[(int)iDataToInclude];
				if (File.Exists(sFilePathName)) {
					File.Delete(sFilePathName);
				}
				// Ordering by TIDX then PIDX is what lets the loop below split rows into per-tag
				// groups by watching TIDX rise.
				string sCmdText = "SELECT * FROM " + string.Format("[{0}].[dbo].[{1}]", cn.Database, sTableName) + " ORDER BY TIDX, PIDX";
				sRet = SQLDBUtils.ExecuteExportTableInfo2TxtFile(cn, sCmdText, sFilePathName, AOLConstants.StringSemicolon, "");
				if (sRet.Length > 0) {
					goto Err1;
				}

				string sContent;

				sRet = FileFolderUtils.GetFileContent(out sContent, sFilePathName);
				if (sRet != "") {
					goto Err1;
				}

				if (string.IsNullOrWhiteSpace(sContent)) {
					sRet = Resources.FileContentIsBlank;
					goto Err1;
				}

				// Each exported line is expected to be PIDX;TIDX;value. Any other field count
				// stops the parse with an error.
				string[] sLines = sContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
				string[] sFields;

				List<float> lstTempValueList = new List<float>();

				// The first group belongs to TIDX 0, since this starts at 0. A new inner list is
				// begun each time TIDX goes up.
				int iLastTIDX = 0;
				for (int i = 0; i <= sLines.Length - 1; i++) {
					if (!string.IsNullOrWhiteSpace(sLines[i])) {
						sFields = sLines[i].Split(AOLConstants.CharArraySemicolon);
						if (sFields.Length != 3) {
							sRet = string.Format(Resources.LineContainsFieldsNotAsExpected, sLines[i], sFields.Length.ToString(), 3);
							goto Err1;
						}
						int iTIDX = int.Parse(sFields[1]);
						int iPIDX = int.Parse(sFields[0]);

						if (iTIDX > iLastTIDX) {
							lstNormalizedTagValueList.Add(lstTempValueList);
							lstTempValueList = new List<float>();
							iLastTIDX = iTIDX;
						}
						// Values are parsed with the en-US culture, matching the way distances are
						// written in CalculateDistances.
						float fValue = float.Parse(sFields[2], NumberStyles.Any, AOLConstants.Culture_enUS);
						lstTempValueList.Add(fValue);
					}
				}

				// The final tag's group is never closed by a TIDX change inside the loop, so it is
				// added here.
				lstNormalizedTagValueList.Add(lstTempValueList);

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

		// Shared exit: early failures jump here with sRet set; on success sRet stays "" and
		// nothing is appended.
		Err1:
			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return sRet;
		}

		private string CalculateDistances(AOLDataSet xAOLDataSet, SqlConnection cn, string sWorkDir, 
				bool bParallelActive, DataToIncludeEnum iDataToInclude, float fEpsilon, float fOldMaxEpsilon, ref ICallBackAgent xCallBackAgent)
		{      // the execution of the routin requires the knowledge of nTags and nPoints
			   // in general, it must occur after the calculation of  GetTimestampListFromDB and GetTagNameListFromDB
			string sRet = "";
			try {
				// Assumes each data point holds one value per tag name, indexed 0..nTags-1.
				int nPoints = xAOLDataSet.m_dicKeyDataPoint.Count;
				int nTags = xAOLDataSet.m_lstName.Count;

				// Compares the squared sum over tags with epsilon squared times the tag count.
				// That is the same as asking whether the mean squared difference per tag exceeds
				// epsilon squared. For example, epsilon 0.1 with 20 tags gives a limit of 0.2.
				float fEpsilonModified = fEpsilon * fEpsilon * nTags;

				xCallBackAgent.SendMessage(Resources.CalculatingDistances);

				string sDistanceTableName = SQLDBUtils.m_DistanceTableNameList[(int)iDataToInclude];

				string sCmdText = "SELECT COUNT(*) AS MyCount FROM " + sDistanceTableName;
				sRet = SQLDBUtils.CountRs(cn, sCmdText, out int iCount);
				if (sRet != "") {
					goto Err1;
				}

				Dictionary<int, Dictionary<int, Distance>> dicRIDXCIDXDistance;
				int nToBeModified;

				// An empty table means a first run, so every pair i<j gets a fresh entry. For 4
				// points that is 6 pairs.
				if (iCount == 0) {
					dicRIDXCIDXDistance = new Dictionary<int, Dictionary<int, Distance>>();
					Dictionary<int, Distance> dicValuePair;
					for (int i = 0; i <= nPoints - 1; i++) {
						dicValuePair = new Dictionary<int, Distance>();
						for (int j = i + 1; j <= nPoints - 1; j++) {
							// Starts each pair with a zero sum and -1 as the last tag added, so
							// the tag loop below begins at tag 0.
							dicValuePair.Add(j, new Distance(0, -1));
						}
						dicRIDXCIDXDistance.Add(i, dicValuePair);
					}

					nToBeModified = 0;

				} else {
					// A filled table must hold exactly one row per unordered pair, n(n-1)/2. For
					// example, 100 points need 4950 rows.
					int nTotal = nPoints * (nPoints - 1) / 2;
					if (iCount != nTotal) {
						sRet = string.Format(Resources.ThereAreOnlyRecordsInTableWhileRecordsAreExpected, iCount.ToString(), sDistanceTableName, nTotal.ToString());
						goto Err1;
					}

					// Rows whose last computed tag is below nTags-1 stopped early at an older
					// threshold and are the only ones that can still change.
					sCmdText = "SELECT COUNT(*) AS MyCount FROM " + sDistanceTableName + " WHERE IDXCalculated<" + (nTags - 1).ToString();
					sRet = SQLDBUtils.CountRs(cn, sCmdText, out iCount);
					if (sRet != "") {
						goto Err1;
					}

					// No unfinished rows means every distance is already complete, so the routine
					// returns success without recalculating.
					if (iCount == 0) {
						goto Err1;
					}

					// Loads the unfinished rows into memory and deletes them from the table. The
					// rows that stay are the complete ones, which is why nToBeModified below is
					// the total minus those reloaded.
					sRet = CollectCalculationNeeds(nTotal, nTags, cn, sWorkDir, iDataToInclude, fOldMaxEpsilon, out dicRIDXCIDXDistance, out int nToBeCalculated);
					if (sRet != "") {
						goto Err1;
					}
					// nToBeModified is the count of rows still in the table, used as the base for
					// later row-count checks.
					nToBeModified = nTotal - nToBeCalculated;
				}

				string sSavedTargetFileName;

				// Column order here must match both the bulk-insert format file and the order of
				// fields in each written line.
				List<string> lstTargetFields = new List<string>();
				lstTargetFields.Clear();
				lstTargetFields.Add("RIDX");
				lstTargetFields.Add("CIDX");
				lstTargetFields.Add("Distance");
				lstTargetFields.Add("IDXCalculated");

				sRet = SQLDBUtils.GetSQLSchemaForDistanceBulkInsert(AOLConstants.StringSemicolon, lstTargetFields, out sSavedTargetFileName);
				if (sRet != "") {
					goto Err1;
				}

				// The format file is rewritten on every call and shared by all bulk inserts below.
				string sSavedTargetFileNameSchemaPathName = Path.Combine(sWorkDir, "Schema.fmt");
				if (File.Exists(sSavedTargetFileNameSchemaPathName)) {
					File.Delete(sSavedTargetFileNameSchemaPathName);
				}
				sRet = FileFolderUtils.PutFileContentWithEncoding(sSavedTargetFileNameSchemaPathName, Encoding.Default, sSavedTargetFileName);
				if (sRet.Length > 0) {
					goto Err1;
				}

				string sFilePathName = Path.Combine(sWorkDir, SQLDBUtils.m_DistanceFileNameList[(int)iDataToInclude]);

				List<string> lstLine = new List<string>();
				lstLine.Clear();
				// The first line is a header; the bulk insert skips it with firstrow = 2.
				lstLine.Add(string.Join(AOLConstants.StringSemicolon, lstTargetFields));
				int nLines;

				// The parallel path keeps every line in memory and inserts once at the end. The
				// sequential path flushes every 50000 lines.
				if (bParallelActive) {
					ConcurrentBag<string> concurrentLine = new ConcurrentBag<string>();

					// Partitions over the first point index (RIDX), so each Distance object is
					// updated by one task only. Lines land in the bag in no fixed order, but each
					// carries its own RIDX and CIDX.
					System.Threading.Tasks.Parallel.ForEach(dicRIDXCIDXDistance, xPair =>
						{
							foreach (var xKeyPair in xPair.Value) {
								// Resumes after the last tag already summed and stops as soon as
								// the partial sum passes the threshold. IDXCalculated records how
								// far it got, so a later run with a larger epsilon can continue
								// from there.
								for (int Tag = xKeyPair.Value.IDXCalculated + 1; Tag <= nTags - 1; Tag++) {
									xKeyPair.Value.Value = xKeyPair.Value.Value + (
										(xAOLDataSet.m_dicKeyDataPoint[xPair.Key].m_lstValue[Tag] - 
										xAOLDataSet.m_dicKeyDataPoint[xKeyPair.Key].m_lstValue[Tag]) * 
										(xAOLDataSet.m_dicKeyDataPoint[xPair.Key].m_lstValue[Tag] - 
										xAOLDataSet.m_dicKeyDataPoint[xKeyPair.Key].m_lstValue[Tag]));
									xKeyPair.Value.IDXCalculated = Tag;
									if (xKeyPair.Value.Value > fEpsilonModified) {
										break;
									}
								}
								concurrentLine.Add(xPair.Key + AOLConstants.StringSemicolon + xKeyPair.Key + AOLConstants.StringSemicolon + 
										xKeyPair.Value.Value.ToString(AOLConstants.Culture_enUS) + AOLConstants.StringSemicolon + xKeyPair.Value.IDXCalculated);
							}
						});

					nLines = concurrentLine.Count();
					lstLine.AddRange(concurrentLine);

				} else {
					// Same summing as the parallel path, kept in locals and written out as lines
					// without updating the Distance objects.
					nLines = 0;
					foreach (var xPair in dicRIDXCIDXDistance) {
						foreach (var xKeyPair in xPair.Value) {
							int i = xPair.Key;
							int j = xKeyPair.Key;
							float fS = xKeyPair.Value.Value;
							int iIDXCalculated = xKeyPair.Value.IDXCalculated;
							for (int Tag = xKeyPair.Value.IDXCalculated + 1; Tag <= nTags - 1; Tag++) {
								float tt = xAOLDataSet.m_dicKeyDataPoint[i].m_lstValue[Tag] - xAOLDataSet.m_dicKeyDataPoint[j].m_lstValue[Tag];
								fS += tt * tt;
								iIDXCalculated = Tag;
								if (fS > fEpsilonModified) {
									break;
								}
							}
							lstLine.Add(i + AOLConstants.StringSemicolon + j + AOLConstants.StringSemicolon + 
									fS.ToString(AOLConstants.Culture_enUS) + AOLConstants.StringSemicolon + iIDXCalculated);

							nLines += 1;

							// Flushes to a file and bulk-inserts every 50000 lines to bound
							// memory, then restarts the list with just the header.
							if (nLines >= 50000) {
								if (File.Exists(sFilePathName)) {
									File.Delete(sFilePathName);
								}
								string sLines = string.Join("\r\n", lstLine);
								sRet = FileFolderUtils.PutFileContent(sFilePathName, sLines);
								if (sRet.Length > 0) {
									throw new Exception(sRet);
								}

								sCmdText = "bulk insert " + sDistanceTableName + 
										string.Format(" from '{0}' with (fieldterminator = ';', rowterminator = '\r\n',  firstrow = 2, FORMATFILE  = '{1}')", 
										sFilePathName.Replace("'", "''"), sSavedTargetFileNameSchemaPathName.Replace("'", "''"));
								sRet = SQLDBUtils.ExecuteNonQuery(cn, sCmdText);
								if (sRet.Length > 0) {
									throw new Exception(sRet);
								}

								sCmdText = "SELECT COUNT(*) AS MyCount FROM " + sDistanceTableName;
								// After each batch the table must hold the kept rows plus this
								// batch. For example, 4 kept rows plus 50000 new ones must give
								// 50004.
								sRet = SQLDBUtils.ChangeAndConfirm(cn, "", sCmdText, nToBeModified + nLines);
								if (sRet.Length > 0) {
									throw new Exception(sRet);
								}

								lstLine.Clear();
								lstLine.Add(string.Join(AOLConstants.StringSemicolon, lstTargetFields));

								// Rolls the inserted batch into the base count so the final check
								// includes it.
								nToBeModified += nLines;
								nLines = 0;
							}
						}
					}
				}

				// Writes whatever lines remain; with the parallel path, this is every line.
				if (File.Exists(sFilePathName)) {
					File.Delete(sFilePathName);
				}
				string sLine = string.Join("\r\n", lstLine);
				sRet = FileFolderUtils.PutFileContent(sFilePathName, sLine);
				if (sRet.Length > 0) {
					goto Err1;
				}

				// The file paths go inside single-quoted T-SQL literals, so embedded quotes are
				// doubled.
				sCmdText = "bulk insert " + sDistanceTableName + 
						string.Format(" from '{0}' with (fieldterminator = ';', rowterminator = '\r\n',  firstrow = 2, FORMATFILE  = '{1}')", 
						sFilePathName.Replace("'", "''"), sSavedTargetFileNameSchemaPathName.Replace("'", "''"));
				sRet = SQLDBUtils.ExecuteNonQuery(cn, sCmdText);
				if (sRet.Length > 0) {
					goto Err1;
				}

				sCmdText = "SELECT COUNT(*) AS MyCount FROM " + sDistanceTableName;
				// The final table size must equal the rows kept plus all rows inserted. On the
				// parallel path that is nToBeModified plus every pair.
				sRet = SQLDBUtils.ChangeAndConfirm(cn, "", sCmdText, nToBeModified + nLines);
				if (sRet != "") {
					goto Err1;
				}

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

		Err1:
			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return sRet;
		}


		/// <summary>
		/// Exports the unfinished distance rows (IDXCalculated below nTags-1) and turns them into
		/// in-memory Distance entries keyed by RIDX then CIDX. It then deletes those rows from the
		/// table. The out count is the number of rows reloaded.
		/// </summary>
		private string CollectCalculationNeeds(int nTotal, int nTags, SqlConnection cn, string sWorkDir, DataToIncludeEnum iDataToInclude, float fOldMaxEpsilon, 
				out Dictionary<int, Dictionary<int, Distance>> dicRIDXCIDXDistance, out int nToBeModified)
		{

			string sRet = "";
			string sDistancePathFilename1;
			string sFilePathName;
			string sLines = "";
			string sCmdText;
			string sCmdTextStart;
			string[] sLineArray1 = null;
			string[] sItems = null;

			nToBeModified = 0;
			dicRIDXCIDXDistance = new Dictionary<int, Dictionary<int, Distance>>();

			try {
				int iIdx = (int)iDataToInclude;

				sDistancePathFilename1 = SQLDBUtils.m_DistanceFileNameList[iIdx];
				sFilePathName = Path.Combine(sWorkDir, sDistancePathFilename1);

				string sDistanceTableName = SQLDBUtils.m_DistanceTableNameList[iIdx];

				if (File.Exists(sFilePathName)) {
					File.Delete(sFilePathName);
				}
				// Ordering by RIDX, CIDX groups each row's pairs together; each line is expected
				// to be RIDX;CIDX;Distance;IDXCalculated.
				sCmdText = "SELECT * FROM " + string.Format("[{0}].[dbo].[{1}]", cn.Database, sDistanceTableName) + 
						" WHERE IDXCalculated<" + (nTags - 1).ToString() + "  ORDER BY RIDX, CIDX";
				sRet = SQLDBUtils.ExecuteExportTableInfo2TxtFile(cn, sCmdText, sFilePathName, AOLConstants.StringSemicolon, "");
				if (sRet.Length > 0) {
					goto Err1;
				}

				sRet = FileFolderUtils.GetFileContent(out sLines, sFilePathName);
				if (sRet != "") {
					goto Err1;
				}

				if (string.IsNullOrWhiteSpace(sLines)) {
					sRet = Resources.FileContentIsBlank;
					goto Err1;
				}

				sLineArray1 = sLines.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
				nToBeModified = 0;

				for (int iLine = 0; iLine <= sLineArray1.Length - 1; iLine++) {
					if (!string.IsNullOrWhiteSpace(sLineArray1[iLine])) {
						sItems = sLineArray1[iLine].Split(AOLConstants.CharArraySemicolon);
						if (sItems.Length != 4) {
							sRet = string.Format(Resources.LineContainsFieldsNotAsExpected, sLineArray1[iLine], sItems.Length.ToString(), 4);
							goto Err1;
						}
						int iRIDX = int.Parse(sItems[0]);
						int iCIDX = int.Parse(sItems[1]);
						float fD = float.Parse(sItems[2], NumberStyles.Any, AOLConstants.Culture_enUS);
						int iToBeCalculated = int.Parse(sItems[3]);

						if (!dicRIDXCIDXDistance.ContainsKey(iRIDX)) {
							dicRIDXCIDXDistance.Add(iRIDX, new Dictionary<int, Distance>());
						}
						// A repeated RIDX/CIDX pair makes Add throw, which is caught and returned
						// as an error.
						dicRIDXCIDXDistance[iRIDX].Add(iCIDX, new Distance(fD, iToBeCalculated));
						nToBeModified += 1;
					}
				}


				// Deleting here lets CalculateDistances insert the recomputed rows without
				// duplicating pairs.
				sCmdTextStart = "DELETE FROM " + sDistanceTableName + " WHERE IDXCalculated<" + (nTags - 1).ToString();
				sRet = SQLDBUtils.ExecuteNonQuery(cn, sCmdTextStart);
				if (sRet != "") {
					goto Err1;
				}

				sCmdText = "SELECT COUNT(*) AS MyCount FROM " + sDistanceTableName;
				// Confirms the table now holds only the rows left after deletion. For example, 6
				// total rows with 2 reloaded must leave 4.
				sRet = SQLDBUtils.ChangeAndConfirm(cn, "", sCmdText, nTotal - nToBeModified);
				if (sRet != "") {
					goto Err1;
				}

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

		Err1:
			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return sRet;
		}


		/// <summary>
		/// Runs one smart-sampling pass for a run. It may rebuild normalized data, reads the stored
		/// maximum epsilon, fills in any missing lists from the database, extends the distance
		/// table if needed, and samples. The sampling result is stored unless bRunWhatIf is set.
		/// The connection opened here is closed on every exit path.
		/// </summary>
		public string SmartSampling(IAOLConfig xConfigObj, string sDCRName, string sWorkDir, 
				bool bParallelActive, float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance, float fEpsilonSS, int iNPointsInDiskSS, 
				int iMaxNPoints, DataToIncludeEnum iDataToIncludeSS, 
				 ref ICallBackAgent xCallBackAgent, bool bRunWhatIf, out AOLDataSet xAOLDataSet, out List<string> lstTimeStampResult)
		{
			string sRet = "";

			string sSQL;

			SqlConnection cn = null;

			List<string> lstTimeStamp;

			string sDataFilePathName;
			float fOldMaxEpsilon;

			xAOLDataSet = null;
			lstTimeStampResult = new List<string>();

			try {


				string sPathAndFileName = Path.Combine(ProjectPath, "ConditionedData", sDCRName);
				sDataFilePathName = Path.Combine(sPathAndFileName, FileNames.DistanceDataFileName);

				List<List<float>> lstNormalizedTagValueList;
				List<string> lstTagName;

				// Any of the three lists can come back empty; each empty one is filled from the
				// database further down.
				sRet = InitializeDistanceDB(NormalizationPurposeEnum.OneDCRunSS, sDCRName, sWorkDir, bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance, 
						iDataToIncludeSS, out lstNormalizedTagValueList, out lstTimeStamp, out lstTagName);
				if (sRet != "") {
					goto Err1;
				}

				int iIdx = (int)iDataToIncludeSS;
				string sNormalizedTableName = SQLDBUtils.m_NormalizedTableNameList[iIdx];
				string sDistanceTableName = SQLDBUtils.m_DistanceTableNameList[iIdx];
				string sMaxEpsilonField = SQLDBUtils.m_MaxEpsilonFieldNameList[iIdx];

				sRet = SQLDBUtils.ConnectToDBByProjectNameDCRNameDataFilePathName(ProjectName, sDCRName, sDataFilePathName, out cn);
				if (sRet != "") {
					goto Err1;
				}

				// Reads the largest epsilon the stored distances were built for, from the DCRuns
				// field chosen by the data selection.
				sSQL = "SELECT " + sMaxEpsilonField + " FROM DCRuns WHERE Name='" + sDCRName.Replace("'", "''") + "'";
				fOldMaxEpsilon = (float)xConfigObj.GetConfigInfo(Pw, sSQL);

				if (lstTimeStamp.Count == 0) {
					sRet = GetTimestampListFromDB(cn, sWorkDir, iDataToIncludeSS, out lstTimeStamp);
					if (sRet != "") {
						goto Err1;
					}

				}

				if (lstTagName.Count == 0) {
					 sRet = GetTagNameListFromDB(cn, sWorkDir, iDataToIncludeSS, out lstTagName);
					if (sRet != "") {
						goto Err1;
					}
				}


				if (lstNormalizedTagValueList.Count == 0) {
					sRet = GetNormalizedDataFromDB(cn, iDataToIncludeSS, sWorkDir, out lstNormalizedTagValueList);
					if (sRet != "") {
						goto Err1;
					}
				}

				sRet = DataToObject(lstTagName, lstTimeStamp, lstNormalizedTagValueList, out xAOLDataSet);
				if (sRet != "") {
					goto Err1;
				}


				// Partial sums only grow, so a pair already past the old threshold is past any
				// smaller one. Distances only need extending when the new epsilon is larger.
				if (fEpsilonSS > fOldMaxEpsilon) {
					sRet = CalculateDistances(xAOLDataSet, cn, sWorkDir, bParallelActive, iDataToIncludeSS, fEpsilonSS, fOldMaxEpsilon, ref xCallBackAgent);
					if (sRet != "") {
						goto Err1;
					}
				}

				sRet = SetPointsInDisc(xAOLDataSet, cn, sWorkDir, iDataToIncludeSS, fEpsilonSS);
				if (sRet != "") {
					goto Err1;
				}

				// Runs the sampling on the data set prepared by SetPointsInDisc.
				sRet = SSamplingUtils.SmartSampling(xAOLDataSet, true, iMaxNPoints, fEpsilonSS, 9999000);
				if (sRet != "") {
					goto Err1;
				}

				lstTimeStampResult.AddRange(lstTimeStamp);

				// In what-if mode the result is returned through lstTimeStampResult and
				// xAOLDataSet without being saved.
				if (!bRunWhatIf) {
					sRet = UpdateSmartSmapingResult(xConfigObj, sDCRName, fEpsilonSS, fOldMaxEpsilon, iDataToIncludeSS, lstTimeStamp, xAOLDataSet);
					if (sRet != "") {
						//do not raise error so that the GUI can go on
					}
				}

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

		// The connection is closed here on success and on every error path before the routine name
		// is appended.
		Err1:
			SQLDBUtils.CloseDBConnection(ref cn, true);



			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}


			return sRet;
		}

		/// <summary>
		/// Loads the run's ConditionedDataSetList.txt and checks that its third line has 9
		/// semicolon fields. A missing or blank file returns "" with no error, leaving the content
		/// empty or blank.
		/// </summary>
		private string GetConditionedDatasetListContent(string sDCRName, out string sConditionedDatasetListFileContent)
		{
			string sRet = "";

			sConditionedDatasetListFileContent = "";
			try {
				string sPathAndFileName = Path.Combine(Path.Combine(ProjectPath, "ConditionedData", sDCRName), "ConditionedDataSetList.txt");
				if (!File.Exists(sPathAndFileName)) {
					goto Err;
				}

				sRet = FileFolderUtils.GetFileContent(out sConditionedDatasetListFileContent, sPathAndFileName);
				if (sRet != "") {
					goto Err;
				}

				if (string.IsNullOrWhiteSpace(sConditionedDatasetListFileContent)) {
					goto Err;
				}

				string[] sLines = sConditionedDatasetListFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
				// A file with fewer than three lines makes this index throw, which is caught and
				// returned as the error text.
				string[] sItems = sLines[2].Split(AOLConstants.CharArraySemicolon);
				if (sItems.Length != 9) {
					sRet = string.Format(Resources.LineContainsFieldsNotAsExpected, sLines[2], sItems.Length.ToString(), 9);
				}

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

		Err:
			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return sRet;
		}

		/// <summary>
		/// Rewrites the values line of the Table-SETUP block in the run's InputForDCRun.txt. Each
		/// dictionary key that matches a header takes the given value. Keys with no matching header
		/// are ignored.
		/// </summary>
		private string UpdateSetupTableForODSSWhatIf(string sDCRunName, Dictionary<string, string> dicFieldValuesPair)
		{
			string sRet = "";

			List<string> lstLine = null;
			string[] sHeaderFields = null;
			string[] sValueFields = null;
			int iHeaderPos = -1;
			int iFieldPos = -1;
			string sInputFileFullName =  "";
			string sFileContentInput = "";
			
			try
			{
				if (dicFieldValuesPair == null || dicFieldValuesPair.Count == 0)
				{
					goto Err1;
				}

				sInputFileFullName = Path.Combine(Path.Combine(ProjectPath, "ConditionedData", sDCRunName), "InputForDCRun.txt");
				sRet = FileFolderUtils.GetFileContent(out sFileContentInput, sInputFileFullName);
				if (sRet != "")
					goto Err1;
				if (string.IsNullOrEmpty(sFileContentInput))
					goto Err1;
				lstLine = sFileContentInput.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None).ToList();
				if (lstLine == null || lstLine.Count == 0)
					goto Err1;
				// The marker must be a whole line of exactly "Table-SETUP". The header line
				// follows it and the values line comes after that.
				iHeaderPos = lstLine.IndexOf("Table-SETUP");
				if (iHeaderPos < 0)
					goto Err1;
				// Quotes are trimmed from header names only, so dictionary keys are matched
				// without quotes. Values keep whatever quoting they had.
				sHeaderFields = lstLine[iHeaderPos + 1].Split(AOLConstants.CharArraySemicolon).Select(s => s.Trim('"')).ToArray();
				sValueFields = lstLine[iHeaderPos + 2].Split(AOLConstants.CharArraySemicolon);
				if (sHeaderFields == null || sValueFields == null || sHeaderFields.Length != sValueFields.Length)
					goto Err1;
				foreach (var sHeaderItem in dicFieldValuesPair.Keys)
				{
					iFieldPos = sHeaderFields.ToList().IndexOf(sHeaderItem);
					if (iFieldPos >= 0)
						sValueFields[iFieldPos] = dicFieldValuesPair[sHeaderItem];
				}

				// Only the values line is replaced; every other line is written back unchanged,
				// rejoined with CRLF.
				lstLine[iHeaderPos + 2] = string.Join(";", sValueFields);
				sFileContentInput = string.Join("\r\n", lstLine);

				sRet = FileFolderUtils.PutFileContent(sInputFileFullName, sFileContentInput);
				if (sRet.Length > 0)
					goto Err1;
			}
			catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

			Err1:
			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			sRet = "";
			return sRet;
		}

		/// <summary>
		/// Applies the what-if outcome in two steps: first the setup values in the input file, then
		/// the run status entry. If the first step returns an error, the status is left untouched.
		/// </summary>
		public string UpdateInputsAfterRunningODSSWhatIf(string sDCRunName, int iStatusPos, Dictionary<string, string> dicSetupFieldValues,
				Dictionary<string, string> dicDCRunStatusODSS)
		{
			string sRet = "";

			try {

				sRet = UpdateSetupTableForODSSWhatIf(sDCRunName, dicSetupFieldValues);
				if (sRet != "")
					goto Err1;

				sRet = UpdateStatusToConditionedDataSetList(sDCRunName, iStatusPos, dicDCRunStatusODSS, true);
				if (sRet != "")
					goto Err1;

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

			Err1:
			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return sRet;
		}



		/// <summary>
		/// Returns the shared configuration connection, creating and opening it on first use. It
		/// throws instead of returning an error string. No lock is taken here; CreateACopyOfCfgDB
		/// calls it while holding its lock.
		/// </summary>
		public static SqlConnection GetCfgDBCn()
		{
			string sRet = "";
			try {

				// The database is only prepared and opened while the field is null, so a
				// connection that was closed but not nulled is handed back as it is.
				if (m_cnCfgDBSQL == null) {
					sRet = SQLDBUtils.GetDBNameByProjectNameDataFileFullName(ProjectName, m_ConfigDataFilePathName, out string sDBName);
					if (sRet != "") {
						goto Err1;
					}

					sRet = SQLDBUtils.CreateSqlDBFromDBNameUExistingFiles(sDBName, m_ConfigDataFilePathName, m_ConfigLogFilePathName);
					if (sRet != "")
						goto Err1;
					
					sRet = SQLDBUtils.AttachDB(sDBName, m_ConfigDataFilePathName, m_ConfigLogFilePathName);
					if (sRet != "")
						goto Err1;

					sRet = ProjectUtils.CheckDataFileFullName(m_ConfigDataFilePathName);
					if (sRet != "")
						goto Err1;

					m_cnCfgDBSQL = new SqlConnection(SQLDBUtils.GetConnectionString(m_ConfigDataFilePathName));
					m_cnCfgDBSQL.Open();
				}

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}
		Err1:
			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
				throw new Exception(sRet);
			}

			return m_cnCfgDBSQL;
		}

		/// <summary>
		/// Closes the shared configuration connection and returns "" or an error text.
		/// </summary>
		public static string CloseCfgDBCn()
		{
			string sRet = "";
			try {
				// The field is passed by ref so the helper can change the shared field. GetCfgDBCn
				// only reopens when that field is null.
				sRet = SQLDBUtils.CloseDBConnection(ref m_cnCfgDBSQL, true);

			} catch (Exception ex) {
				sRet = ex.Message + "\r\n" + ex.StackTrace;
			}

			if (sRet != "") {
				sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}


			return sRet;
		}
		

		/// <summary>
		/// Copies to the default temporary file names under the project path.
		/// </summary>
		public static string CreateACopyOfCfgDB()
		{
			return CreateACopyOfCfgDB("","");
		}
		

		/// <summary>
		/// Copies the configuration data and log files to the given paths, or to temporary names
		/// when either path is empty. The connection is closed for the copy and reopened
		/// afterwards, all under the configuration lock.
		/// </summary>
		public static string CreateACopyOfCfgDB(string sDesDataFilePathName, string sDesLogFilePathName)
		{
			lock (m_cnCfgDBSQLLockObject) {
				string sRet = "";

				try {
					// Waits for the configuration path to be set elsewhere, polling every 500 ms
					// up to 50 times, about 25 seconds, before giving up.
					if (m_ConfigDataFilePathName == "") {
						int iCounter = 0;
						do {
							System.Threading.Thread.Sleep(500);
							if (m_ConfigDataFilePathName != "") {
								break; 
							}
							iCounter += 1;
						} while (iCounter < 50);
					}
					if (m_ConfigDataFilePathName == "") {
						sRet = Resources.ConfigurationDatabasePathNameIsBlank;
						goto Err1;
					}


					// The connection is closed before copying, so the database files are not held
					// open while they are copied.
					sRet = CloseCfgDBCn();
					if (sRet != "") {
						goto Err1;
					}

					string sDataFileName;
					string sLogFileName;

					if (string.IsNullOrEmpty (sDesDataFilePathName) || string.IsNullOrEmpty (sDesLogFilePathName)) {
						sDataFileName = Path.Combine(ProjectPath, FileNames.TempConfigDataFileName);
						sLogFileName = Path.Combine(ProjectPath, FileNames.TempConfigLogFileName);
						// Existing destination files are overwritten.
						System.IO.File.Copy(m_ConfigDataFilePathName, sDataFileName, true);
						System.IO.File.Copy(m_ConfigLogFilePathName, sLogFileName, true);
					} else {
						System.IO.File.Copy(m_ConfigDataFilePathName, sDesDataFilePathName, true);
						System.IO.File.Copy(m_ConfigLogFilePathName, sDesLogFilePathName, true);
					}


					// Reopens the shared connection; a failure here throws and is caught below as
					// the error text.
					GetCfgDBCn();

				} catch (Exception ex) {
					sRet = ex.Message + "\r\n" + ex.StackTrace;
				}

			Err1:
				if (sRet != "") {
					sRet += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
				}

				return sRet;
			}
		}


	}

}
#endregion

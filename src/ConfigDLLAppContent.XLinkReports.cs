/*
 * Builds fixed-width text reports from the configuration database's Variables and Tags tables, and
 * compares two X files for one model. The three report methods query the database under
 * m_cnCfgDBSQLLockObject and build their lines. They write the result into ProjectTopDir and read
 * it back into sFileContent on every exit path. They return an error string with the routine name
 * appended. RpXDiff switches to the AP folder and checks that both X files fit the model. It reads
 * both through a COM XFileReader and returns tab-delimited Fixed/Free and value differences. It
 * then releases the COM object and restores the saved folder. Errors everywhere jump to
 * ExitHandler, where the cleanup runs.
 */
using AOLUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using static AOLUtils.ArrayUtils;
using static AOLUtils.CollectionUtils;
using static AOLUtils.FileFolderUtils;
using static AOLUtils.HYSYSModelUtils;
using static AOLUtils.StringUtils;
using static AOLUtils.SQLDBUtils;
using static AOLUtils.TypeUtils;
using AOLLocalization.Properties;
using Microsoft.VisualBasic;
using RTERTOCOMLib;

namespace AOLConfigDLL
{
	public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
	{
		// RpUlkTag: Generate unlnktag.rpt, Unlinked TAG Report
		public static string RpUlkTag(ref string sFName, ref string sFileContent, ref int ostat)
		{
			List<string> FileContentList = new List<string>();
			string sErrMsg = null;
			string[] ListOfVarNamesParms = null;
			string OneVarName = "";
			int NVars = 0;
			string VarID = "";
			short i = 0;
			// Slots 1 to 30 name Variables columns that hold tag IDs. Slot 0 is never visited, and
			// slots 10 and 31 are empty, so the scan loop below skips them.
			string[] VarTblTxtTagFldNames = new string[32];
			short NUnlink = 0;
			short NLine = 0;
			int checkVal = 0;
			string CheckValStr = "";
			Dictionary<string, string> dict = null;
			string RptPathName = "";
			string sLine = "";
			DataTable dt5 = null;
			DataTable dt6 = null;
			short sType = 0;

			try
			{
				VarTblTxtTagFldNames[1] = "SourceTag";
				VarTblTxtTagFldNames[2] = "TargetTag";
				VarTblTxtTagFldNames[3] = "RTOResultsValue";
				VarTblTxtTagFldNames[4] = "FullCaseOutTag";
				VarTblTxtTagFldNames[5] = "BoundsLower1Tag";
				VarTblTxtTagFldNames[6] = "BoundsLower2Tag";
				VarTblTxtTagFldNames[7] = "BoundsUpper1Tag";
				VarTblTxtTagFldNames[8] = "BoundsUpper2Tag";
				VarTblTxtTagFldNames[9] = "Step";
				VarTblTxtTagFldNames[10] = "";
				VarTblTxtTagFldNames[11] = "ShadowPrice";
				VarTblTxtTagFldNames[12] = "ActiveConstraint";
				VarTblTxtTagFldNames[13] = "RTOResultsMove";
				VarTblTxtTagFldNames[14] = "SetPoint";
				VarTblTxtTagFldNames[15] = "DMCHigh";
				VarTblTxtTagFldNames[16] = "DMCLow";
				VarTblTxtTagFldNames[17] = "OptDV";
				VarTblTxtTagFldNames[18] = "CtrlDV1";
				VarTblTxtTagFldNames[19] = "CtrlDV2";
				VarTblTxtTagFldNames[20] = "CtrlDV3";
				VarTblTxtTagFldNames[21] = "ImplementFlag";
				VarTblTxtTagFldNames[22] = "ImplementMove";
				VarTblTxtTagFldNames[23] = "ImplementTarget";
				VarTblTxtTagFldNames[24] = "StartPosition";
				VarTblTxtTagFldNames[25] = "CtrlLastRunTime1";
				VarTblTxtTagFldNames[26] = "CtrlLastRunTime2";
				VarTblTxtTagFldNames[27] = "CtrlLastUpdateTime1";
				VarTblTxtTagFldNames[28] = "CtrlLastUpdateTime2";
				VarTblTxtTagFldNames[29] = "DMCPUpdateFlag";
				VarTblTxtTagFldNames[30] = "AltSourceTag";

				// ostat and sFName are returned to the caller, which reads back the report name.
				ostat = 0;
				sFName = "unlnktag.rpt";
				RptPathName = Path.Combine(AOLUtils.AppContentBase.ProjectTopDir, sFName);

				// The header is kept in sLine because it is repeated as a page header later in the
				// listing.
				sLine = "\r\n                             Unlinked TAG  Report\r\n                             --------------------\r\n\r\n       TAG                                  Device\r\n       -----------------------------------  ------------------------";
				FileContentList.Add(sLine);

				// The lock serializes use of the shared configuration database connection across
				// threads.
				lock (m_cnCfgDBSQLLockObject)
				{
					sErrMsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Variables ORDER BY MID", out dt6);
				}
				if (!string.IsNullOrEmpty(sErrMsg))
				{
					goto ExitHandler;
				}

				lock (m_cnCfgDBSQLLockObject)
				{
					sErrMsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT TID, TagName, TagType, Formula, CIMIODevice, ParameterName, InitTag FROM Tags", out dt5);
				}
				if (!string.IsNullOrEmpty(sErrMsg))
				{
					goto ExitHandler;
				}

				// Used as a set of linked tag IDs. Each key is a TID as a string, stored with
				// itself as the value.
				dict = new Dictionary<string, string>();

				NVars = 0;
				VarID = "";
				// Sized for every Tags row, then trimmed below to the number of non-null formulas.
				ListOfVarNamesParms = new string[dt5.Rows.Count];
				foreach (DataRow dr in dt5.Rows)
				{
					if (!Convert.IsDBNull(dr["Formula"]))
					{
						ListOfVarNamesParms[NVars] = dr["Formula"].ToString();
						NVars = NVars + 1;
					}
				}
				if (NVars > 0)
				{
					Array.Resize(ref ListOfVarNamesParms, NVars);
					// All formulas are joined into one string that is searched for "[TID]". For
					// example, "[12]+[7]" and "[3]*2" give "[12]+[7],[3]*2", so tags 7, 12 and 3
					// count as linked.
					VarID = String.Join(",", ListOfVarNamesParms);
				}
				else
				{
					VarID = "";
				}

				// A tag counts as linked when another tag names it as InitTag, or when its TID
				// appears in brackets in any formula.
				foreach (DataRow dr2 in dt5.Rows)
				{
					checkVal = Convert.ToInt32(dr2["InitTag"]);
					if (checkVal > 0)
					{
						CheckValStr = Convert.ToString(checkVal);
						sErrMsg = AddToDicStringStringIfNotThereYet(ref dict, CheckValStr, CheckValStr);
						if (sErrMsg != "")
						{
							goto ExitHandler;
						}
					}
					CheckValStr = Convert.ToString(dr2["TID"]);
					if (!string.IsNullOrEmpty(VarID) && VarID.IndexOf("[" + CheckValStr + "]") >= 0)
					{
						sErrMsg = AddToDicStringStringIfNotThereYet(ref dict, CheckValStr, CheckValStr);
						if (sErrMsg != "")
						{
							goto ExitHandler;
						}
					}
				}

				// Every positive tag ID held in any listed column of any Variables row is also
				// marked as linked.
				foreach (DataRow dr3 in dt6.Rows)
				{
					for (i = 1; i <= 31; i++)
					{
						if (!string.IsNullOrEmpty(VarTblTxtTagFldNames[i]))
						{
							// Only SourceTag and TargetTag are null-checked. A null there becomes
							// 0, meaning no link.
							if ((i == 2 || i == 1))
							{
								if (Convert.IsDBNull(dr3[VarTblTxtTagFldNames[i]]))
								{
									checkVal = 0;
								}
								else
								{
									checkVal = Convert.ToInt32(dr3[VarTblTxtTagFldNames[i]]);
								}
							}
							else
							{
								checkVal = Convert.ToInt32(dr3[VarTblTxtTagFldNames[i]]);
							}
							// Zero or negative IDs mean the column has no tag and are ignored.
							if (checkVal > 0)
							{
								CheckValStr = Convert.ToString(checkVal);
								sErrMsg = AddToDicStringStringIfNotThereYet(ref dict, CheckValStr, CheckValStr);
								if (sErrMsg != "")
								{
									goto ExitHandler;
								}
							}
						}
					}
				}

				// NUnlink numbers the listed tags and gives the total. NLine counts entries since
				// the last header.
				NUnlink = 0;
				NLine = (short)0;
				foreach (DataRow dr4 in dt5.Rows)
				{
					sType = Convert.ToInt16(dr4["TagType"]);
					CheckValStr = Convert.ToString(dr4["TID"]);
					// Tags of types 5, 6 and 7 never appear in this report.
					if (sType != 7 && sType != 6 && sType != 5)
					{
						if (!dict.ContainsKey(CheckValStr))
						{
							// An unreferenced tag is listed only when its ParameterName is null or
							// blank.
							if (Convert.IsDBNull(dr4["ParameterName"]) || string.IsNullOrEmpty(dr4["ParameterName"].ToString().Trim()))
							{
								NUnlink++;
								NLine++;
								// NLine is incremented before the test. The header repeats before
								// the 50th entry, then before every 50th entry after the reset.
								if (NLine >= 50)
								{
									FileContentList.Add("\r\n" + sLine);
									NLine = (short)0;
								}
								if (Convert.IsDBNull(dr4["CIMIODevice"]))
								{
									OneVarName = "";
								}
								else
								{
									OneVarName = dr4["CIMIODevice"].ToString();
								}
								// The row number is right-aligned in five characters. For example,
								// 3 becomes "    3". It is followed by the tag name formatted to
								// 35 characters and the device.
								FileContentList.Add(" " + NUnlink.ToString("####0").PadLeft(5) + " " + AOLFormatStr2(dr4["TagName"].ToString(), 35, true) + "  " + OneVarName);
							}
						}
					}
				}
				FileContentList.Add("\r\n        Total Unlinked Tags = " + NUnlink.ToString("####0").PadLeft(5));

				// Any earlier report is deleted first because the lines are then written one call
				// at a time.
				File.Delete(RptPathName);
				for (int i2 = 0; i2 < FileContentList.Count; i2++)
				{
					sErrMsg = PutFileContent(RptPathName, FileContentList[i2] + "\r\n");
					if (sErrMsg != "")
					{
						goto ExitHandler;
					}
				}
			}
			catch (Exception e)
			{
				sErrMsg = e.Message + "\r\n" + e.StackTrace;
			}

		// Reached both after normal completion and through each goto, so the cleanup below always
		// runs.
		ExitHandler:

			if (dt5 != null)
			{
				dt5.Clear();
				dt5.Dispose();
				dt5 = null;
			}

			if (dt6 != null)
			{
				dt6.Clear();
				dt6.Dispose();
				dt6 = null;
			}

			if (dict != null)
			{
				dict.Clear();
				dict = null;
			}

			// The file is read back into sFileContent on every exit path, success or failure.
			GetFileContent(RptPathName, out sFileContent);

			if (!string.IsNullOrEmpty(sErrMsg))
			{
				// Appends the class name and method signature so the caller can see where the
				// error arose.
				sErrMsg += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sErrMsg;
		}

		// RPXPair: Generate xpair.rpt, X Variable Pairing Report
		public static string RPXPair(ref string sFName, ref string sFileContent, ref int ostat)
		{
			string RptPathName = "";
			string sErrMsg = "";
			short i = 0;
			int VarID = 0;
			short NPair = 0;
			string OneVarName = "";
			string OnePairVarName = "";
			string ColumnLabel = "";
			string PairFieldName = "";
			string ExtraLabel1 = "";
			string sLine = "";
			DataTable dt = null;
			DataTable dt2 = null;
			DataRow[] foundRows = null;

			try
			{
				ostat = 0;
				sFName = "xpair.rpt";
				RptPathName = Path.Combine(AOLUtils.AppContentBase.ProjectTopDir, sFName);

				// The writer overwrites any existing file. It is disposed on leaving the using
				// block, including by the goto below.
				using (StreamWriter writer = new StreamWriter(RptPathName))
				{
					sLine = "\r\n                           X VARIABLE PAIRING REPORT\r\n                           -------------------------\r\n";
					writer.WriteLine(sLine);

					lock (m_cnCfgDBSQLLockObject)
					{
						sErrMsg = GetCliRS(GetCfgDBCn(), "SELECT * FROM Variables ORDER BY MID", out dt);
					}
					if (!string.IsNullOrEmpty(sErrMsg))
					{
						goto ExitHandler;
					}

					// A separate copy is searched with Select to look up each partner variable by
					// VarID while dt is being enumerated.
					dt2 = dt.Copy();

					// Three sections are written, each listing the pairs found in one column:
					// ParameterPair, SecMeas or ControlledPair.
					for (i = 1; i <= 3; i++)
					{
						switch (i)
						{
							case 1:
								ColumnLabel = "Measurement";
								ExtraLabel1 = "Parameter";
								PairFieldName = "ParameterPair";
								break;
							case 2:
								ColumnLabel = "Measurement";
								ExtraLabel1 = "Alternate";
								PairFieldName = "SecMeas";
								break;
							case 3:
								ColumnLabel = "Manipulated";
								ExtraLabel1 = "Controlled";
								PairFieldName = "ControlledPair";
								break;
						}

						ColumnLabel = AOLFormatStr2(ColumnLabel, 58, true);
						sLine = "\r\n" + ColumnLabel + "  " + ExtraLabel1 + "\r\n" + new string('-', 58) + "  " + new string('-', 58) + "\r\n";
						writer.WriteLine(sLine);
						// Numbering and the total restart for each section.
						NPair = 0;
						foreach (DataRow dr in dt.Rows)
						{
							// A positive value is the VarID of the partner variable. Zero or less
							// means the variable has no pair in this section.
							VarID = Convert.ToInt32(dr[PairFieldName]);
							if (VarID > 0)
							{
								NPair++;
								foundRows = dt2.Select("VarID = " + Convert.ToString(VarID));
								// A partner ID with no matching row prints a single space instead
								// of a name.
								if (foundRows.GetLength(0) == 0)
								{
									OnePairVarName = " ";
								}
								else
								{
									OnePairVarName = foundRows[0]["Name"].ToString();
								}
								OneVarName = AOLFormatStr2(dr["Name"].ToString(), 58, true);
								// Row number, padded to five characters, is written directly
								// before the formatted name, with no separator.
								sLine = " " + NPair.ToString("####0").PadLeft(5) + OneVarName + "  " + OnePairVarName;
								writer.WriteLine(sLine);
							}
						}
						sLine = "\r\n       " + Resources.TotalPairs + " " + NPair.ToString("####0").PadLeft(5);
						writer.WriteLine(sLine);
					}
				}
			}
			catch (Exception e)
			{
				sErrMsg = e.Message + "\r\n" + e.StackTrace;
			}

		ExitHandler:

			if (dt2 != null)
			{
				dt2.Clear();
				dt2.Dispose();
				dt2 = null;
			}

			if (dt != null)
			{
				dt.Clear();
				dt.Dispose();
				dt = null;
			}

			GetFileContent(RptPathName, out sFileContent);

			if (!string.IsNullOrEmpty(sErrMsg))
			{
				sErrMsg += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sErrMsg;
		}

		// RpXVarLk: Generate xvarlnk.rpt or xvarbnd.rpt, X Variable Input/Output Linkage Report or X Variable Bound Linkage Report
		public static string RpXVarLk(short iOpt, ref string sFName, ref string sFileContent, ref int ostat)
		{
			string RptPathName = "";
			string sErrMsg = "";
			bool bFound = false;
			int lineCnt = 0;
			int colCnt = 0;
			int Lower1Tag = 0;
			int Upper1Tag = 0;
			string Lower1Desc = null;
			string Upper1Desc = null;
			string StepDesc = null;
			string Lower1Name = null;
			string Upper1Name = null;
			string StepName = null;
			string Lower2Name = "";
			string Upper2Name = "";
			string Upper2Desc = "";
			string Lower2Type = "";
			List<string> fileContMem = new List<string>();
			DataTable dt = null;
			DataTable dt2 = null;

			ostat = 0;

			// iOpt 0 selects the input/output linkage report. Any other value selects the bound
			// linkage report.
			if (iOpt == 0)
			{
				sFName = "xvarlnk.rpt";
			}
			else
			{
				sFName = "xvarbnd.rpt";
			}

			RptPathName = Path.Combine(AOLUtils.AppContentBase.ProjectTopDir, sFName);

			string title = null;
			try
			{
				if (iOpt == 0)
				{
					title = "\r\n" + "                   X Variable Input/Output Linkage Report\r\n                   --------------------------------------\r\n\r\n      Variable Name                           Parm Input               Parm Output              Opt Output\r\n      ------------------------------------    ------------------------ ------------------------ ------------------------\r\n";
				}
				else
				{
					title = "\r\n" + "                   X Variable Bound Linkage Report\r\n                   -------------------------------\r\n\r\n      Variable Name                         C Lower Bound               C Upper Bound               C Step Bound\r\n      ------------------------------------  - ------------------------  - ------------------------  - ------------------------\r\n";
				}

				fileContMem.Add(title);

				lock (m_cnCfgDBSQLLockObject)
				{
					sErrMsg = GetCliRS(GetCfgDBCn(), "SELECT * FROM Variables ORDER BY MID", out dt);
				}
				if (!string.IsNullOrEmpty(sErrMsg))
				{
					goto ExitHandler;
				}

				lock (m_cnCfgDBSQLLockObject)
				{
					sErrMsg = GetCliRS(GetCfgDBCn(), "SELECT * FROM Tags", out dt2);
				}
				if (!string.IsNullOrEmpty(sErrMsg))
				{
					goto ExitHandler;
				}

				lineCnt = 0;
				colCnt = 0;
				foreach (DataRow dr in dt.Rows)
				{
					bFound = false;
					// In linkage mode a variable is listed if SourceTag, TargetTag or
					// RTOResultsValue is positive. In bound mode it is listed if any of the four
					// bound tags or Step is positive.
					if (iOpt == 0)
					{
						int source = 0;
						int target = 0;
						if (Convert.IsDBNull(dr["SourceTag"]))
						{
							source = 0;
						}
						else
						{
							source = Convert.ToInt32(dr["SourceTag"]);
						}
						if (Convert.IsDBNull(dr["TargetTag"]))
						{
							target = 0;
						}
						else
						{
							target = Convert.ToInt32(dr["TargetTag"]);
						}
						if ((source > 0) || (target > 0) || Convert.ToInt32(dr["RTOResultsValue"]) > 0)
						{
							bFound = true;
						}
					}
					else if (Convert.ToInt32(dr["BoundsLower1Tag"]) > 0 || Convert.ToInt32(dr["BoundsLower2Tag"]) > 0 || Convert.ToInt32(dr["BoundsUpper1Tag"]) > 0 || Convert.ToInt32(dr["BoundsUpper2Tag"]) > 0 || Convert.ToInt32(dr["Step"]) > 0)
					{
						bFound = true;
					}


					if (bFound)
					{
						colCnt++;
						// lineCnt is incremented after each entry, so the title repeats before
						// entries 51, 101, and so on.
						if (lineCnt >= 50)
						{
							fileContMem.Add("\r\n" + title);
							lineCnt = 0;
						}
						if (iOpt == 0)
						{
							// Same null-safe read as above. A null SourceTag or TargetTag is shown
							// as the placeholder name.
							int source = 0;
							int target = 0;
							if (Convert.IsDBNull(dr["SourceTag"]))
							{
								source = 0;
							}
							else
							{
								source = Convert.ToInt32(dr["SourceTag"]);
							}
							if (Convert.IsDBNull(dr["TargetTag"]))
							{
								target = 0;
							}
							else
							{
								target = Convert.ToInt32(dr["TargetTag"]);
							}
							var inputName = GetTagNameFromRS(source, ref dt2);
							var outputName = GetTagNameFromRS(target, ref dt2);
							var resultsName = GetTagNameFromRS(Convert.ToInt32(dr["RTOResultsValue"]), ref dt2);
							// A positive AltSourceTag adds a second line, indented 46 spaces,
							// holding the alternate source tag name.
							if (Convert.ToInt32(dr["AltSourceTag"]) > 0)
							{
								var altSourceTag = GetTagNameFromRS(Convert.ToInt32(dr["AltSourceTag"]), ref dt2);
								fileContMem.Add(colCnt.ToString("###0").PadLeft(4) + "  " + AOLFormatStr2(dr["Name"].ToString(), 36, true) + "    " + inputName + "   " + outputName + "   " + resultsName + "\r\n" + new string(' ', 46) + altSourceTag);
							}
							else
							{
								fileContMem.Add(colCnt.ToString("###0").PadLeft(4) + "  " + AOLFormatStr2(dr["Name"].ToString(), 36, true) + "    " + inputName + "   " + outputName + "   " + resultsName);
							}
						}
						else
						{
							Lower1Tag = Convert.ToInt32(dr["BoundsLower1Tag"]);
							Upper1Tag = Convert.ToInt32(dr["BoundsUpper1Tag"]);

							Lower1Desc = GetTagNameFromRS(Lower1Tag, ref dt2);
							Upper1Desc = GetTagNameFromRS(Upper1Tag, ref dt2);
							StepDesc = GetTagNameFromRS(Convert.ToInt32(dr["Step"]), ref dt2);

							// Each bound column is prefixed by a one-character type from
							// GetBoundType, then the tag name.
							Lower1Name = GetBoundType(Lower1Tag, Convert.ToInt16(dr["BoundsLower1Flag"]));
							Upper1Name = GetBoundType(Upper1Tag, Convert.ToInt16(dr["BoundsUpper1Flag"]));
							StepName = GetBoundType(Convert.ToInt32(dr["Step"]), Convert.ToInt16(dr["StepCase"]));
							// When either second bound tag is set, a second line with the second
							// lower and upper bounds is added, indented 44 spaces.
							if (Convert.ToInt32(dr["BoundsLower2Tag"]) > 0 || Convert.ToInt32(dr["BoundsUpper2Tag"]) > 0)
							{
								Lower2Name = GetTagNameFromRS(Convert.ToInt32(dr["BoundsLower2Tag"]), ref dt2);
								Upper2Name = GetTagNameFromRS(Convert.ToInt32(dr["BoundsUpper2Tag"]), ref dt2);
								Lower2Type = GetBoundType(Convert.ToInt32(dr["BoundsLower2Tag"]), Convert.ToInt16(dr["BoundsLower2Flag"]));
								Upper2Desc = GetBoundType(Convert.ToInt32(dr["BoundsUpper2Tag"]), Convert.ToInt16(dr["BoundsUpper2Flag"]));
								fileContMem.Add(colCnt.ToString("###0").PadLeft(4) + "  " + AOLFormatStr2(dr["Name"].ToString(), 36, true) + "  " + Lower1Name + " " + Lower1Desc + "   " + Upper1Name + " " + Upper1Desc + "   " + StepName + " " + StepDesc + "\r\n" + new string(' ', 44) + Lower2Type + " " + Lower2Name + "   " + Upper2Desc + " " + Upper2Name);
							}
							else
							{
								fileContMem.Add(colCnt.ToString("###0").PadLeft(4) + "  " + AOLFormatStr2(dr["Name"].ToString(), 36, true) + "  " + Lower1Name + " " + Lower1Desc + "   " + Upper1Name + " " + Upper1Desc + "   " + StepName + " " + StepDesc);
							}
						}

						lineCnt++;
					}
				}
				// colCnt counts listed variables and is reported as the total.
				fileContMem.Add("\r\n" + "        " + Resources.TotalLinkedPoints + " " + colCnt.ToString("###0").PadLeft(4));

				File.Delete(RptPathName);
				for (int i = 0; i < fileContMem.Count; i++)
				{
					PutFileContent(RptPathName, fileContMem[i] + "\r\n");
				}
			}
			catch (Exception e)
			{
				sErrMsg = e.Message + "\r\n" + e.StackTrace;
			}

		ExitHandler:

			if (dt2 != null)
			{
				dt2.Clear();
				dt2.Dispose();
				dt2 = null;
			}

			if (dt != null)
			{
				dt.Clear();
				dt.Dispose();
				dt = null;
			}

			GetFileContent(RptPathName, out sFileContent);

			if (!string.IsNullOrEmpty(sErrMsg))
			{
				sErrMsg += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sErrMsg;
		}

		/// <summary>
		/// Looks up a tag name by TID in an already loaded Tags table, so no query is run per call.
		/// </summary>
		private static string GetTagNameFromRS(int iTID, ref DataTable rs)
		{
			string functionReturnValue = null;
			DataRow[] rows = null;
			string result = null;
			// The dotted placeholder is returned for a non-positive TID, a TID with no row, or any
			// exception.
			result = "....................   ";
			try
			{
				if (iTID > 0)
				{
					// Filters on the TID and sorts by TID. The first match is formatted to 23
					// characters.
					rows = rs.Select("TID = " + Convert.ToString(iTID), "TID");
					if (rows.GetLongLength(0) > 0L)
					{
						result = AOLFormatStr2(rows[0]["TagName"].ToString(), 23, true);
					}
				}
				goto ExitHandler;
			}
			catch (Exception)
			{
			}

		ExitHandler:

			functionReturnValue = result;

			rows = null;
			return functionReturnValue;
		}

		/// <summary>
		/// Gives the one-character bound type. For example, TID 0 gives " ", TID 5 with flag 0
		/// gives "B", and TID 5 with flag 2 gives "2".
		/// </summary>
		private static string GetBoundType(int iTID, short iType)
		{
			string functionReturnValue = "";
			if (iTID <= 0)
			{
				functionReturnValue = " ";
			}
			else if (iType == 0)
			{
				functionReturnValue = "B";
			}
			else
			{
				functionReturnValue = Convert.ToString(iType);
			}
			return functionReturnValue;
		}

		// RpXDiff: Compare two X files and generate a tab-delimited file containing variable adjust/fixed status differences and variable value differences
		public static string RpXDiff(string inXFName, string outXFName, bool bGenFile, string dffFName, int iMID, int MaxValDiff, ref string SpecDiffs, ref string ValDiffs)
		{
			string VarName = "";
			string XPath = "";
			string lngXFilePersistName = "";
			int iBlock = 0;
			int NVar = 0;
			short sCase = 0;
			double[] inMove = null;
			double[] outMove = null;
			double[] inVal = null;
			double[] outVal = null;
			int[] InAdjFixed = null;
			double[] ValDiff = null;
			int[] OutAdjFixed = null;
			string[] VarNames = null;
			int j = 0;
			double adif = 0;
			int lngVarCode = 0;
			long VarCode = 0;
			string Units = null;
			double RelDiff = 0;
			double iv = 0;
			double ov = 0;
			string sXID = "";
			string sError = "";
			string sXFName = "";
			string outXFCheckedName = "";
			RTERTOCOMLib.XFileReader CXFileReaderX = null;
			long[] XFRStats = new long[14];
			List<string> linesMem = new List<string>();
			string APlusInternalVersion;
			string[] ContentToImplode = null;
			DataTable dta = null;
			string ModelXIDStr;
			bool IsDynOpt;
			string inXFName2;
			string outXFName2;
			string upperHEOSFName = "";
			string upperHEOSFNameCheck = "";

			// j marks the last step reached. It is reported with any error as "EI".
			sError = "";
			SpecDiffs = "";
			ValDiffs = "";
			j = 1;

			try
			{
				// If the AP folder lookup fails, the saved folder is cleared and the method exits.
				// Otherwise the current folder and its drive letter are saved in shared fields
				// before switching to the AP folder.
				sError = GetAPAPROOMFXeqDir();
				if (!string.IsNullOrEmpty(sError))
				{
					m_DirSave = "";
					m_DriveSave = "";
				}
				else
				{
					m_DirSave = FileSystem.CurDir();
					m_DriveSave = Strings.Left(m_DirSave, 1);
					sError = SetFolderToAP();
				}
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}

				j = 2;
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}
				// Loads the model's case, dynamic-optimization flag, name, path and stored names.
				// For HEO models, outXFName2 holds the object list used below.
				sError = GetModelAttrsByMID(iMID, out sCase, out IsDynOpt, out VarName, out sXID, out XPath, out inXFName2, out outXFName2);
				j = 3;

				// Resolves the input X file name against the model's X file path into sXFName.
				sError = CheckFileName(inXFName, XPath, ref sXFName);
				j = 4;
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}
				ModelTypeEnum ModelType = (ModelTypeEnum)GetModelType(VarName);
				// For the two HEO model types, the model must run in dynamic-optimization mode and
				// have a stored object list. Both X files must also map to the same top
				// subflowsheet.
				if (ModelType == ModelTypeEnum.HEOSimRTO || ModelType == ModelTypeEnum.HEODynamic)
				{
					if (!IsDynOpt)
					{
						sError = string.Format(Resources.ModelDoesNotRunInRTOMode, VarName); // Model does not run in RTO mode.
						goto ExitHandler;
					}
					else if (string.IsNullOrWhiteSpace(outXFName2))
					{
						sError = string.Format(Resources.RetrievedObjectListIsBlankForModelPerformingOfflineToOnlineWillGenerateTheObjectList, VarName); // Retrieved object list is blank for model {0}. Performing offline to online will generate the object list. 
						goto ExitHandler;
					}

					var heoSFNames = new List<string>();
					// Semicolons stored in replaced form are restored before the list is split
					// into subflowsheet names.
					sError = ObjectListToTopHEOSubflowsheetList(outXFName2.Replace(AOLConstants.SemicolonReplacement, ";"), ref heoSFNames);
					if (sError != "")
					{
						goto ExitHandler;
					}

					// The names are sorted by length, longest first, before the file names are
					// matched against them.
					sError = AOLSort.SortStringListByLengthInDescOrder(heoSFNames, out var heoSFNamesCopy);
					if (sError != "")
					{
						goto ExitHandler;
					}

					sError = GetAllXFilePrefixes(out var xFilePrefixes);
					if (sError != "")
					{
						goto ExitHandler;
					}

					sError = XFileFullNameToHEOTopSubflowsheet(inXFName, xFilePrefixes, heoSFNamesCopy, out upperHEOSFName);
					if (sError != "")
					{
						goto ExitHandler;
					}

					sError = XFileFullNameToHEOTopSubflowsheet(outXFName, xFilePrefixes, heoSFNamesCopy, out upperHEOSFNameCheck);
					if (sError != "")
					{
						goto ExitHandler;
					}

					// The comparison ignores case. Different subflowsheets end the method with an
					// error.
					if (string.Compare(upperHEOSFName, upperHEOSFNameCheck, true) != 0)
					{
						sError = "The X files to be compared do not belong to the same EO subflowsheet.";
						goto ExitHandler;
					}
				}

				sError = CheckFileName(outXFName, XPath, ref outXFCheckedName);
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}

				j = 5;
				// The variable count comes from the variable database. For HEO models it is
				// limited to the subflowsheet found above; for other models that name stays empty.
				sError = GetNVarFromVarDB(VarName, sCase, IsDynOpt, XPath, upperHEOSFName, ref NVar);
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}

				j = 6;
				if (NVar <= 0)
				{
					sError = string.Format(Resources.ModelContainsNoVariable, VarName);
					if (ModelType == ModelTypeEnum.HEOSimRTO || ModelType == ModelTypeEnum.HEODynamic)
					{
						sError += "  Please ensure that EO variables are generated during offline-to-online.";
					}
					goto ExitHandler;
				}

				// Each array holds one slot per variable. It is indexed by XID minus one further
				// down.
				inMove = new double[NVar];
				outMove = new double[NVar];
				inVal = new double[NVar];
				outVal = new double[NVar];
				ValDiff = new double[NVar];
				InAdjFixed = new int[NVar];
				OutAdjFixed = new int[NVar];
				VarNames = new string[NVar];

				j = 7;

				sError = GetAPlusInternalVersion(out APlusInternalVersion);
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}
				Trace.WriteLine($"RteRtoComVersion - {APlusInternalVersion}");

				// The ProgID includes the internal version. If no class is registered under it,
				// GetTypeFromProgID returns null and the interop type is used instead.
				CXFileReaderX = (RTERTOCOMLib.XFileReader)Activator.CreateInstance(Type.GetTypeFromProgID("Rtertocom.XFileReader." + APlusInternalVersion) ?? typeof(RTERTOCOMLib.XFileReader));
				j = 8;
				InitLongArray(XFRStats, 0L);

				j = 9;
				// The first read fills inVal and InAdjFixed. The second read, with the flag true,
				// fills outVal and OutAdjFixed. The move, difference and name arrays are shared,
				// so the second read's contents remain.
				sError = XFileRdAll(ref CXFileReaderX, NVar, false, sXFName, ref XFRStats, ref inMove, ref inVal, ref ValDiff, ref outMove, ref InAdjFixed, ref VarNames);
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}

				j = 10;
				sError = XFileRdAll(ref CXFileReaderX, NVar, true, outXFCheckedName, ref XFRStats, ref inMove, ref outVal, ref ValDiff, ref outMove, ref OutAdjFixed, ref VarNames);
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}
				j = 11;

				j = 12;
				// contain the output
				linesMem = new List<string>();
				j = 13;

				lngXFilePersistName = GetNameFromPathName(sXFName);
				outXFName2 = GetNameFromPathName(outXFCheckedName);

				ContentToImplode = new string[3];
				ContentToImplode[0] = "Name";
				ContentToImplode[1] = lngXFilePersistName;
				ContentToImplode[2] = outXFName2;

				linesMem.Add(String.Join("\t", ContentToImplode));

				j = 14;
				// A line is written only where the status differs. A value of 1 prints Fixed and
				// any other value prints Free.
				for (iBlock = 0; iBlock <= NVar - 1; iBlock++)
				{
					if (InAdjFixed[iBlock] != OutAdjFixed[iBlock])
					{
						ContentToImplode[0] = VarNames[iBlock];
						if (InAdjFixed[iBlock] == 1)
						{
							ContentToImplode[1] = "Fixed";
						}
						else
						{
							ContentToImplode[1] = "Free";
						}
						if (OutAdjFixed[iBlock] == 1)
						{
							ContentToImplode[2] = "Fixed";
						}
						else
						{
							ContentToImplode[2] = "Free";
						}
						linesMem.Add(String.Join("\t", ContentToImplode));
					}
				}
				j = 15;
				// SpecDiffs always starts with the header line and holds only that line when no
				// status differs.
				SpecDiffs = String.Join("\r\n", linesMem);
				j = 16;

				// Selects this model's variables. For HEO models it keeps only positive XIDs whose
				// name starts with the subflowsheet prefix. Single quotes in the prefix are
				// doubled for the SQL literal.
				ModelXIDStr = $@"SELECT Name, UnitsInModel, XID From Variables WHERE MID ={Convert.ToString(iMID)}";
				if (ModelType == ModelTypeEnum.HEOSimRTO || ModelType == ModelTypeEnum.HEODynamic)
				{
					var heoPrefix = GetHEOPrefixByHEOSubflowsheetNameWOEndingDoubleQuote(upperHEOSFName);
					heoPrefix = heoPrefix + AOLConstants.DoubleQuoteReplacement;
					ModelXIDStr = ModelXIDStr + $@" AND XID > 0 AND Name LIKE '{heoPrefix.Replace("'", "''")}%'";
				}

				lock (m_cnCfgDBSQLLockObject)
				{
					sError = GetCliRS(GetCfgDBCn(), ModelXIDStr, out dta);
				}
				if (!string.IsNullOrEmpty(sError))
				{
					goto ExitHandler;
				}
				j = 17;
				// With no variables, the method returns without error and ValDiffs stays empty.
				if (dta.Rows.Count <= 0)
				{
					goto ExitHandler;
				}

				j = 18;
				((IXFileReader)CXFileReaderX).uom_init();
				j = 19;

				ContentToImplode = new string[5];
				linesMem.Clear();
				ContentToImplode[0] = "Name";
				ContentToImplode[1] = lngXFilePersistName;
				ContentToImplode[2] = outXFName2;
				ContentToImplode[3] = "Abs Diff";
				ContentToImplode[4] = "Rel Diff";
				linesMem.Add(String.Join("\t", ContentToImplode));

				j = 20;
				foreach (DataRow dr in dta.Rows)
				{
					// XID is one-based in the table, so XID 1 maps to array slot 0.
					iBlock = Convert.ToInt32(dr["XID"]) - 1;
					if (Information.IsDBNull(dr["UnitsInModel"]))
					{
						Units = "";
					}
					else
					{
						Units = dr["UnitsInModel"].ToString();
					}
					// Values that are exactly equal are skipped before unit conversion, so they
					// never produce a line.
					if (inVal[iBlock] != outVal[iBlock])
					{
						j = 21;
						// VarCode is passed by ref, so it is reset before each conversion.
						VarCode = lngVarCode;
						inVal[iBlock] = ((IXFileReader)CXFileReaderX).uom_si2uu(inVal[iBlock], ref VarCode, Units);
						VarCode = lngVarCode;
						outVal[iBlock] = ((IXFileReader)CXFileReaderX).uom_si2uu(outVal[iBlock], ref VarCode, Units);

						j = 22;
						adif = Math.Abs(inVal[iBlock] - outVal[iBlock]);

						ContentToImplode[0] = VarNames[iBlock];
						ContentToImplode[1] = Convert.ToString(inVal[iBlock]);
						ContentToImplode[2] = Convert.ToString(outVal[iBlock]);
						ContentToImplode[3] = Convert.ToString(adif);

						iv = Math.Abs(inVal[iBlock]);
						ov = Math.Abs(outVal[iBlock]);
						// Both magnitudes below 1e-07 give -1 as a marker. Otherwise the
						// difference is a percentage of the larger magnitude. For example, 200 and
						// 150 give an absolute difference of 50 and a relative difference of 25.
						if (iv < 1e-07 && ov < 1e-07)
						{
							RelDiff = -1;
						}
						else
						{
							if (iv >= ov)
							{
								RelDiff = (adif / iv) * 100.0;
							}
							else
							{
								RelDiff = (adif / ov) * 100.0;
							}
						}

						ContentToImplode[4] = Convert.ToString(RelDiff);
						linesMem.Add(String.Join("\t", ContentToImplode));
					}
				}
				j = 23;
				ValDiffs = String.Join("\r\n", linesMem);
				j = 24;
			}
			catch (Exception e)
			{
				sError = e.Message + "\r\n" + e.StackTrace;
			}
		ExitHandler:

			if (!string.IsNullOrEmpty(sError))
			{
				// The step counter is prefixed so the failing stage can be identified.
				sError = "RpXDiff: EI = " + Convert.ToString(j) + ".  " + sError;
			}

			// Internal pointers are released, then ReleaseComObject is repeated until the
			// reference count reaches zero. The catch absorbs the exception raised when no reader
			// was created.
			if (CXFileReaderX != null)
			{
				((IXFileReader)CXFileReaderX).ReleasePointers();
			}
			try
			{
				while (Marshal.ReleaseComObject(CXFileReaderX) != 0) ;
			}
			catch (Exception)
			{
			}
			CXFileReaderX = null;

			// The folder saved at the start is restored on every exit path.
			RestoreCurFolder(m_DriveSave, m_DirSave);

			inMove = new double[1];
			outMove = new double[1];
			inVal = new double[1];
			outVal = new double[1];
			ValDiff = new double[1];
			InAdjFixed = new int[1];
			OutAdjFixed = new int[1];
			VarNames = new string[1];
			ContentToImplode = new string[1];

			if (dta != null)
			{
				dta.Clear();
				dta.Dispose();
				dta = null;
			}

			// Returns an empty string on success.
			return (sError ?? "");
		}
	}
}

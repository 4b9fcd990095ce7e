/*
 * Builds incremental refresh queries against the configuration database for the tag and model
 * lists. Each public method compares the caller's per-column timestamps with the matching
 * configuration change stamps from AOLSystemHelper. The resulting flags become a SELECT that
 * returns the key column plus only the columns that changed, ordered as requested. Queries run
 * through SQLDBUtils.GetCliRS while holding m_cnCfgDBSQLLockObject, and the flagged timestamps
 * advance only after a successful query. An empty return string means success, with no table when
 * nothing changed; a non-empty one is an error text, and any table produced is released.
 */
using AOLLocalization;
using System;
using System.Data;
using System.Reflection;
using AOLUtils;

namespace AOLConfigDLL
{
	public partial class ConfigDLLAppContent : ClientAppContent
	{
		/// <summary>
		/// Returns an empty string on success and an error text otherwise; rsTags holds the queried
		/// Tags rows or stays null. TimeStamp must have at least seven entries, in this order:
		/// added, deleted, tag name, description, average period, average tag and tag type. When
		/// HasOrder is true and no entry is older than its configuration stamp, nothing is queried.
		/// When HasOrder is false the query runs anyway, so the caller still gets at least the TID
		/// column in the iOrder order.
		/// </summary>
		public static string GetAverage(string sPw, bool HasOrder, ref Double[] TimeStamp, Int16 iOrder, out DataTable rsTags)
		{
			string sRet = string.Empty;
			// One flag per TimeStamp entry; a set flag means the caller's copy is older than the
			// configuration change stamp, so that column must be fetched again.
			bool[] bUpdates = new bool[7];
			rsTags = null;
			try
			{
				//Release if held by another operation
				if((rsTags != null))
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}

				// Caller stamps are OLE Automation dates, written from dblNow on earlier calls.
				// For example, TimeStamp[3] = 45000.5 against a description stamp of 45001.2 sets
				// only flag 3. With the TagName order the query then becomes SELECT TID,
				// Description, DescriptionUserEntered FROM Tags ORDER BY TagName.
				if((TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added"))))
				{
					bUpdates[0] = true;
				}
				if((TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted"))))
				{
					bUpdates[1] = true;
				}

				// A new tag needs every column, so an add forces all field flags. A deletion alone
				// sets only flag 1, which yields a TID-only query listing the remaining tags.
				if(bUpdates[0])
				{
					// add, everything required for the fields
					for(int iIndex = 2; iIndex < 7; ++iIndex)
					{
						bUpdates[iIndex] = true;
					}
				}
				else
				{
					// even if not add, changes in some fields affect all the rest
					if((TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName"))))
					{
						bUpdates[2] = true;
					}
					//tagdesc
					if((TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description"))))
					{
						bUpdates[3] = true;
					}
					//averageperiod
					if((TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_AveragePeriod"))))
					{
						bUpdates[4] = true;
					}
					if((TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_AverageTag"))))
					{
						bUpdates[5] = true;
					}
					if((TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType"))))
					{
						bUpdates[6] = true;
					}
				}

				// bFound ends true only when no flag is set, that is, the caller is already
				// current for every column.
				bool bFound = true;
				for(int iIndex = 0; iIndex < 7; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						bFound = false;
						break;
					}
				}
				if(HasOrder && bFound)
				{
					// no updates
					return sRet;
				}

				// TID is always selected as the row key; each set flag appends a value column and
				// its UserEntered companion.
				string sSQL = "SELECT TID";

				if(bUpdates[2]) //tagname
				{
					sSQL = sSQL + ", TagName, TagNameUserEntered";
				}
				if(bUpdates[3]) //tagdesc
				{
					sSQL = sSQL + ", Description, DescriptionUserEntered";
				}
				if(bUpdates[4]) //averageperiod
				{
					sSQL = sSQL + ", AveragePeriod, AveragePeriodUserEntered";
				}
				if(bUpdates[5]) //averagetag
				{
					sSQL = sSQL + ", AverageTag, AverageTagUserEntered";
				}
				if(bUpdates[6]) //tagtype
				{
					sSQL = sSQL + ", TagType, TagTypeUserEntered";
				}

				string sPart = string.Empty;
				// iOrder is compared with the index AOLSystemHelper gives each Tags column. Any
				// index not listed here, including the one for TagType, ends with the
				// UnknownSortingOrder error and no query.
				if(iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
				{
					sPart = " FROM Tags ORDER BY TID";
				}
				else if(iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
				{
					sPart = " FROM Tags ORDER BY TagName";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Description"))) //tagdesc
				{
					sPart = " FROM Tags ORDER BY Description";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "AveragePeriod"))) //averageperiod
				{
					sPart = " FROM Tags ORDER BY AveragePeriod";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "AverageTag"))) //averagetag
				{
					sPart = " FROM Tags ORDER BY AverageTag";
				}
				else
				{
					sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto ProcError;
				}
				sSQL = sSQL + sPart;

				// The time is taken before the query, so a change stamped while the query runs is
				// later than dblNow and is caught on the next call.
				double dblNow = DateTime.Now.ToOADate();
				// The configuration connection is used only while holding m_cnCfgDBSQLLockObject,
				// which serializes this query with any other code locking the same object.
				lock(m_cnCfgDBSQLLockObject)
				{
					sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rsTags);
				}
				// A non-empty result from GetCliRS is an error text. The timestamps are then left
				// unchanged, so the next call asks for the same columns again.
				if(0 < sRet.Length)
				{
					goto ProcError;
				}

				// Only flagged entries move to dblNow; unflagged entries keep their stamps, which
				// were already not older than the configuration stamps.
				for(int iIndex = 0; iIndex < 7; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						TimeStamp[iIndex] = dblNow;
					}
				}
				return sRet;
			}
			catch(Exception e)
			{
				// Any exception, including an IndexOutOfRangeException from a TimeStamp array
				// shorter than the flags need, becomes its message plus stack trace and falls into
				// the shared error tail.
				sRet = e.Message + "\r\n" + e.StackTrace;
			}
		// Both the goto jumps and the catch reach this point. On error, any table already filled
		// is cleared, disposed and nulled, so the caller never receives rows together with an
		// error. The reflected class name and method signature are appended to locate the failure.
		ProcError:
			if(0 < sRet.Length)
			{
				if((rsTags != null))
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}
				sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sRet;
		}

		/// <summary>
		/// Same refresh scheme as GetAverage, extended with the custom units table. TimeStamp needs
		/// at least ten entries: added, deleted, tag name, description, source units, manual input
		/// value, unit type, tag type, manual input string and physical type display name.
		/// UnitsTimeStamp is passed through to GetCustomUnits, which fills rsUnits.
		/// </summary>
		public static string GetManual(string sPw, bool HasOrder, ref Double[] TimeStamp, Int16 iOrder, out DataTable rsTags, ref Double UnitsTimeStamp, out DataTable rsUnits)
		{
			string sRet = string.Empty;
			bool[] bUpdates = new bool[10];
			rsTags = null;
			rsUnits = null;

			try
			{
				//Release if held by another operation
				if((rsTags != null))
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}
				if((rsUnits != null))
				{
					rsUnits.Clear();
					rsUnits.Dispose();
					rsUnits = null;
				}

				// Units are fetched first; a failure here ends the call before any Tags query.
				sRet = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
				if(0 < sRet.Length)
				{
					goto ProcError;
				}

				// Records whether GetCustomUnits returned a units table, which decides the early
				// exit below.
				bool bUnitsPresent;
				if(null == rsUnits)
				{
					bUnitsPresent = false;
				}
				else
				{
					bUnitsPresent = true;
				}

				if((TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added"))))
				{
					bUpdates[0] = true;
				}
				if((TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted"))))
				{
					bUpdates[1] = true;
				}

				// The add loop runs to bUpdates.Length, so all eight field flags from index 2
				// through 9 are set.
				if(bUpdates[0])
				{
					// add, everything required for the fields
					for(int iIndex = 2; iIndex < bUpdates.Length; ++iIndex)
					{
						bUpdates[iIndex] = true;
					}
				}
				else
				{
					// even if not add, changes in some fields affect all the rest
					if((TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName"))))
					{
						bUpdates[2] = true;
					}
					//tagdesc
					if((TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description"))))
					{
						bUpdates[3] = true;
					}
					if((TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SourceUnits"))))
					{
						bUpdates[4] = true;
					}
					if((TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_ManualInputValue"))))
					{
						bUpdates[5] = true;
					}
					if((TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_UnitType"))))
					{
						bUpdates[6] = true;
					}
					if((TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType"))))
					{
						bUpdates[7] = true;
					}
					if((TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_ManualInputValueString"))))
					{
						bUpdates[8] = true;
					}
					if((TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_PhysicalTypeDisplayName"))))
					{
						bUpdates[9] = true;
					}
				}

				bool bFound = true;
				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						bFound = false;
						break;
					}
				}
				if(HasOrder && bFound)
				{
					// Sorting by source units uses Units.Name. A returned units table therefore
					// forces the Tags query even when no Tags column changed, and that query
					// selects only TID in the requested order.
					if(bUnitsPresent && (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SourceUnits")))
					{
						// no updates, but the units changed and the order depends on them, so query again
					}
					else
					{
						// no updates
						return sRet;
					}
				}

				string sSQL = "SELECT TID";

				if(bUpdates[2]) //tagname
				{
					sSQL = sSQL + ", TagName, TagNameUserEntered";
				}
				if(bUpdates[3]) //tagdesc
				{
					sSQL = sSQL + ", Description, DescriptionUserEntered";
				}
				if(bUpdates[4]) //sourceunits
				{
					sSQL = sSQL + ", SourceUnits, SourceUnitsUserEntered";
				}
				if(bUpdates[5]) //inputvalue
				{
					sSQL = sSQL + ", ManualInputValue, ManualInputValueUserEntered";
				}
				if(bUpdates[6]) //manunittype
				{
					sSQL = sSQL + ", UnitType, UnitTypeUserEntered";
				}
				if(bUpdates[7]) //tagtype
				{
					sSQL = sSQL + ", TagType, TagTypeUserEntered";
				}
				if(bUpdates[8]) //inputvalue
				{
					sSQL = sSQL + ", ManualInputValueString, ManualInputValueStringUserEntered";
				}
				if(bUpdates[9]) //PhysicalTypeDisplayName
				{
					// PhysicalTypeDisplayName is fetched without a UserEntered companion column,
					// unlike the other fields.
					sSQL = sSQL + ", PhysicalTypeDisplayName";
				}

				string sPart = string.Empty;
				if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID")))
				{
					sPart = " FROM Tags ORDER BY TID";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))) //tagname
				{
					sPart = " FROM Tags ORDER BY TagName";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Description"))) //tagdesc
				{
					sPart = " FROM Tags ORDER BY Description";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "UnitType")))
				{
					// Ordering by unit type joins UnitsTypes and sorts by its UnitsType text
					// rather than by the ID stored in Tags. The inner join leaves out tags whose
					// UnitType matches no UnitsTypes row.
					sPart = " FROM Tags INNER JOIN UnitsTypes ON Tags.UnitType = UnitsTypes.ID"
							+ " ORDER BY UnitsTypes.UnitsType";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SourceUnits")))
				{
					// Ordering by source units matches each tag's unit on both UID and type ID and
					// sorts by the unit name. Tags without such a unit, or whose unit type has no
					// UnitsTypes row, are left out of the result.
					sPart = " FROM Tags"
							+ " INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Tags.SourceUnits = Units.UID"
							+ "  AND Tags.UnitType = Units.TypeID"
							+ " ORDER BY Units.Name";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "ManualInputValue")))
				{
					sPart = " FROM Tags ORDER BY ManualInputValue";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "ManualInputValueString")))
				{
					sPart = " FROM Tags ORDER BY ManualInputValueString";
				}
				else
				{
					sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto ProcError;
				}
				sSQL = sSQL + sPart;

				double dblNow = DateTime.Now.ToOADate();
				lock(m_cnCfgDBSQLLockObject)
				{
					sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rsTags);
				}
				if(0 < sRet.Length)
				{
					goto ProcError;
				}

				// Only the Tags column stamps move here; UnitsTimeStamp is touched only through
				// GetCustomUnits.
				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						TimeStamp[iIndex] = dblNow;
					}
				}
				return sRet;
			}
			catch(Exception e)
			{
				sRet = e.Message + "\r\n" + e.StackTrace;
			}
		// On error both out tables are released, including a units table that GetCustomUnits
		// returned before a later step failed.
		ProcError:
			if(0 < sRet.Length)
			{
				if((rsTags != null))
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}
				if((rsUnits != null))
				{
					rsUnits.Clear();
					rsUnits.Dispose();
					rsUnits = null;
				}
				sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sRet;
		}

		/// <summary>
		/// Refreshes the Models list, always sorted by ModelName, with no HasOrder or iOrder.
		/// Indexes are added, deleted, model name, description, AP run type, ACM run type, object
		/// to run, object list, RTO mode, online mode and AI block configuration path. The flag
		/// array takes its size from arrTimeStamp, which must still have at least eleven entries
		/// because indexes up to 10 are read. Entries beyond eleven are flagged only by an add and
		/// are then stamped like the rest.
		/// </summary>
		public static string GetModelList(string sPw, out DataTable rs, ref Double[] arrTimeStamp)
		{
			string sRet = string.Empty;
			bool[] bUpdates = new bool[arrTimeStamp.Length];
			rs = null;

			try
			{
				//Release if held by another operation
				if((rs != null))
				{
					rs.Clear();
					rs.Dispose();
					rs = null;
				}

				if((arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Added"))))
				{
					bUpdates[0] = true;
				}
				if((arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Deleted"))))
				{
					bUpdates[1] = true;
				}

				if(bUpdates[0])
				{
					// add, everything required for the fields
					for(int iIndex = 2; iIndex < bUpdates.Length; ++iIndex)
					{
						bUpdates[iIndex] = true;
					}
				}
				else
				{
					// even if not add, changes in some fields affect all the rest
					if((arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ModelName"))))
					{
						bUpdates[2] = true;
					}
					//model desc
					if((arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_Description"))))
					{
						bUpdates[3] = true;
					}
					if((arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_APRunType"))))
					{
						bUpdates[4] = true;
					}
					if((arrTimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ACMRunType"))))
					{
						bUpdates[5] = true;
					}
					if((arrTimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ObjectToRun"))))
					{
						bUpdates[6] = true;
					}
					if((arrTimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ObjectList"))))
					{
						bUpdates[7] = true;
					}
					if((arrTimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_RunModelInRTOMode"))))
					{
						bUpdates[8] = true;
					}
					if((arrTimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_InOnlineMode"))))
					{
						bUpdates[9] = true;
					}
					if((arrTimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_PathToAIBlockCfgXML"))))
					{
						bUpdates[10] = true;
					}
				}

				bool bFound = true;
				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						bFound = false;
						break;
					}
				}
				// Without HasOrder the exit depends only on the flags. A caller holding no rows
				// yet must pass stamps older than the configuration stamps to get any result.
				if(bFound)
				{
					// no updates
					return sRet;
				}

				string sSQL = "SELECT MID";

				if(bUpdates[2]) //modelname
				{
					sSQL = sSQL + ", ModelName, ModelNameUserEntered";
				}
				if(bUpdates[3]) //model desc
				{
					sSQL = sSQL + ", Description, DescriptionUserEntered";
				}
				if(bUpdates[4]) //aprun
				{
					sSQL = sSQL + ", APRunType, APRunTypeUserEntered";
				}
				if(bUpdates[5]) //acmrun
				{
					sSQL = sSQL + ", ACMRunType, ACMRunTypeUserEntered";
				}
				if(bUpdates[6]) //objectrun
				{
					sSQL = sSQL + ", ObjectToRun, ObjectToRunUserEntered";
				}
				// ObjectList, InOnlineMode and PathToAIBlockCfgXML are fetched without UserEntered
				// columns.
				if(bUpdates[7]) //objlist
				{
					sSQL = sSQL + ", ObjectList";
				}
				if(bUpdates[8]) //runmodelinrtomode
				{
					sSQL = sSQL + ", RunModelInRTOMode, RunModelInRTOModeUserEntered";
				}
				if(bUpdates[9]) //inonlinemode
				{
					sSQL = sSQL + ", InOnlineMode";
				}
				if(bUpdates[10]) //pathtoconfxml
				{
					sSQL = sSQL + ", PathToAIBlockCfgXML";
				}
				// The order is fixed here, so this method has no UnknownSortingOrder path.
				string sPart = " FROM Models ORDER BY ModelName";
				sSQL = sSQL + sPart;

				double dblNow = DateTime.Now.ToOADate();
				lock(m_cnCfgDBSQLLockObject)
				{
					sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
				}
				if(0 < sRet.Length)
				{
					goto ProcError;
				}

				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						arrTimeStamp[iIndex] = dblNow;
					}
				}
				return sRet;
			}
			catch(Exception e)
			{
				sRet = e.Message + "\r\n" + e.StackTrace;
			}
		ProcError:
			if(0 < sRet.Length)
			{
				if((rs != null))
				{
					rs.Clear();
					rs.Dispose();
					rs = null;
				}
				sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sRet;
		}

		/// <summary>
		/// Refreshes the Models selector rows. When Initialized is false it fails with the
		/// formatted InitializationNotCompleteYetOrItIsInTheMiddleOfShutdown message before any
		/// timestamp is read. TimeStamp needs at least twelve entries: added, deleted, model name,
		/// model path, description, online path, history root, AP run type, ACM run type,
		/// component-wise info, performance tables and dynamic case.
		/// </summary>
		public static string GetModelSelector(string sPw, bool HasOrder, ref Double[] TimeStamp, Int16 iOrder, out DataTable rs)
		{
			string sRet = string.Empty;
			bool[] bUpdates = new bool[12];
			rs = null;
			try
			{
				//Release if held by another operation
				if((rs != null))
				{
					rs.Clear();
					rs.Dispose();
					rs = null;
				}

				if(!Initialized)
				{
					sRet = string.Format(AOLLocalization.Properties.Resources.InitializationNotCompleteYetOrItIsInTheMiddleOfShutdown, FileNames.APOConfigNNN_EXE);
					goto ProcError;
				}

				if((TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Added"))))
				{
					bUpdates[0] = true;
				}
				if((TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Deleted"))))
				{
					bUpdates[1] = true;
				}

				// Here the add loop starts at index 0, so an add sets every flag, including the
				// deleted one. All twelve stamps then advance after a successful query.
				if(bUpdates[0])
				{
					// add, everything required for the fields
					for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
					{
						bUpdates[iIndex] = true;
					}
				}
				else
				{
					// even if not add, changes in some fields affect all the rest
					if((TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ModelName"))))
					{
						bUpdates[2] = true;
					}
					//modelpath
					if((TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ModelPath"))))
					{
						bUpdates[3] = true;
					}
					//model desc
					if((TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_Description"))))
					{
						bUpdates[4] = true;
					}
					//onlinepath
					if((TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_OnLinePath"))))
					{
						bUpdates[5] = true;
					}
					//historyroot
					if((TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_HistoryRoot"))))
					{
						bUpdates[6] = true;
					}
					if((TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_APRunType"))))
					{
						bUpdates[7] = true;
					}
					if((TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ACMRunType"))))
					{
						bUpdates[8] = true;
					}
					if((TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_IncludeComponentWiseInfo"))))
					{
						bUpdates[9] = true;
					}
					if((TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_IncludePerformanceTables"))))
					{
						bUpdates[10] = true;
					}
					if((TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_IsDynamicCase"))))
					{
						bUpdates[11] = true;
					}
				}

				bool bFound = true;
				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						bFound = false;
						break;
					}
				}
				if(HasOrder && bFound)
				{
					// no updates
					return sRet;
				}

				string sSQL = "SELECT MID";

				if(bUpdates[2]) //modname
				{
					sSQL = sSQL + ", ModelName, ModelNameUserEntered";
				}
				if(bUpdates[3]) //modelpath
				{
					sSQL = sSQL + ", ModelPath, ModelPathUserEntered";
				}
				if(bUpdates[4]) //model desc
				{
					sSQL = sSQL + ", Description, DescriptionUserEntered";
				}
				if(bUpdates[5]) //onlinepath
				{
					sSQL = sSQL + ", OnLinePath, OnLinePathUserEntered";
				}
				if(bUpdates[6]) //hroot
				{
					sSQL = sSQL + ", HistoryRoot, HistoryRootUserEntered";
				}
				if(bUpdates[7]) //aprun
				{
					sSQL = sSQL + ", APRunType, APRunTypeUserEntered";
				}
				if(bUpdates[8]) //acmrun
				{
					sSQL = sSQL + ", ACMRunType, ACMRunTypeUserEntered";
				}
				// IncludeComponentWiseInfo and IncludePerformanceTables are fetched without
				// UserEntered columns.
				if(bUpdates[9]) //compwise
				{
					sSQL = sSQL + ", IncludeComponentWiseInfo";
				}
				if(bUpdates[10]) //perftab
				{
					sSQL = sSQL + ", IncludePerformanceTables";
				}
				if(bUpdates[11]) //isdynamic
				{
					sSQL = sSQL + ", IsDynamicCase, IsDynamicCaseUserEntered";
				}

				string sPart = string.Empty;
				// Each of the eleven orderable Models columns maps to its own ORDER BY; any other
				// iOrder fails with UnknownSortingOrder.
				if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "MID")))
				{
					sPart = " FROM Models ORDER BY MID";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "ModelName"))) //modelname
				{
					sPart = " FROM Models ORDER BY ModelName";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "ModelPath"))) //modelpath
				{
					sPart = " FROM Models ORDER BY ModelPath";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "Description"))) //model desc
				{
					sPart = " FROM Models ORDER BY Description";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "OnLinePath"))) //onlinepath
				{
					sPart = " FROM Models ORDER BY OnLinePath";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "HistoryRoot"))) //historyroot
				{
					sPart = " FROM Models ORDER BY HistoryRoot";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "APRunType")))
				{
					sPart = " FROM Models ORDER BY APRunType";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "ACMRunType")))
				{
					sPart = " FROM Models ORDER BY ACMRunType";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "IncludeComponentWiseInfo")))
				{
					sPart = " FROM Models ORDER BY IncludeComponentWiseInfo";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "IncludePerformanceTables")))
				{
					sPart = " FROM Models ORDER BY IncludePerformanceTables";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Models", "IsDynamicCase")))
				{
					sPart = " FROM Models ORDER BY IsDynamicCase";
				}
				else
				{
					sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto ProcError;
				}
				sSQL = sSQL + sPart;

				double dblNow = DateTime.Now.ToOADate();
				lock(m_cnCfgDBSQLLockObject)
				{
					sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
				}
				if(0 < sRet.Length)
				{
					goto ProcError;
				}

				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						TimeStamp[iIndex] = dblNow;
					}
				}
				return sRet;
			}
			catch(Exception e)
			{
				sRet = e.Message + "\r\n" + e.StackTrace;
			}
		ProcError:
			if(0 < sRet.Length)
			{
				if((rs != null))
				{
					rs.Clear();
					rs.Dispose();
					rs = null;
				}
				sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sRet;
		}

		/// <summary>
		/// Refreshes a Tags list holding name, description and tag type. TimeStamp needs at least
		/// five entries: added, deleted, tag name, description and tag type. HasOrder and the
		/// return conventions work as in GetAverage.
		/// </summary>
		public static string GetAllTagsSM(string sPw, bool HasOrder, ref Double[] TimeStamp, Int16 iOrder, out DataTable rs)
		{
			string sRet = string.Empty;
			bool[] bUpdates = new bool[5];
			rs = null;
			try
			{
				if((TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added"))))
				{
					bUpdates[0] = true;
				}
				if((TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted"))))
				{
					bUpdates[1] = true;
				}

				if(bUpdates[0])
				{
					// add, everything required for the fields
					for(int iIndex = 2; iIndex < bUpdates.Length; ++iIndex)
					{
						bUpdates[iIndex] = true;
					}
				}
				else
				{
					// even if not add, changes in some fields affect all the rest
					if((TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName"))))
					{
						bUpdates[2] = true;
					}
					//tagdesc
					if((TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description"))))
					{
						bUpdates[3] = true;
					}
					if((TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType"))))
					{
						bUpdates[4] = true;
					}
				}

				bool bFound = true;
				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						bFound = false;
						break;
					}
				}
				if(HasOrder && bFound)
				{
					// no updates
					return sRet;
				}

				string sSQL = "SELECT TID";

				if(bUpdates[2]) //tagname
				{
					sSQL = sSQL + ", TagName, TagNameUserEntered";
				}
				if(bUpdates[3]) //tagdesc
				{
					sSQL = sSQL + ", Description, DescriptionUserEntered";
				}
				if(bUpdates[4])
				{
					//tagtype
					if(iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagType"))
					{
						sSQL = sSQL + ", Tags.TagType, Tags.TagTypeUserEntered";
					}
					else
					{
						sSQL = sSQL + ", TagType, TagTypeUserEntered";
					}
				}

				string sPart = string.Empty;
				if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID")))
				{
					sPart = " FROM Tags ORDER BY TID";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))) //tagname
				{
					sPart = " FROM Tags ORDER BY TagName";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Description"))) //tagdesc
				{
					sPart = " FROM Tags ORDER BY Description";
				}
				else if((iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagType")))
				{
					// Tag type is sorted by the ListTagType.TagType text rather than by the ID
					// stored in Tags. Tags whose TagType has no ListTagType row are left out by
					// the inner join.
					sPart = " FROM Tags INNER JOIN ListTagType ON Tags.TagType = ListTagType.ID"
							+ " ORDER BY ListTagType.TagType";
				}
				else
				{
					sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto ProcError;
				}
				sSQL = sSQL + sPart;

				double dblNow = DateTime.Now.ToOADate();
				lock(m_cnCfgDBSQLLockObject)
				{
					sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
				}
				if(0 < sRet.Length)
				{
					goto ProcError;
				}

				// As in the other methods, only the flagged stamps advance, and only after
				// GetCliRS reported no error.
				for(int iIndex = 0; iIndex < bUpdates.Length; ++iIndex)
				{
					if(bUpdates[iIndex])
					{
						TimeStamp[iIndex] = dblNow;
					}
				}
				return sRet;
			}
			catch(Exception e)
			{
				sRet = e.Message + "\r\n" + e.StackTrace;
			}
		ProcError:
			if(0 < sRet.Length)
			{
				if((rs != null))
				{
					rs.Clear();
					rs.Dispose();
					rs = null;
				}
				sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}
			return sRet;
		}
	}
}

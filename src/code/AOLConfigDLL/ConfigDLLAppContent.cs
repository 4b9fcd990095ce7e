/*
 * Reads tag configuration columns from the configuration database's Tags table incrementally, with
 * each method serving one group of columns. The caller passes an array of per-category timestamps
 * from its last read. Each method compares those stamps with the configuration's current change
 * stamps and selects only the columns whose category changed since then. After a successful read
 * it writes the read time into the flagged slots, so the next call fetches only later changes. A
 * tag addition newer than the caller's stamp refetches every column of the group, and a deletion
 * forces a query even when no column changed. Reads run under m_cnCfgDBSQLLockObject on the
 * connection from GetCfgDBCn, and the methods that build their own SQL return an error message
 * instead of throwing, or an empty string on success.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

using AOLUtils;
using AOLServiceDLL;

using AOLLocalization;



namespace AOLConfigDLL
{
	public partial class ConfigDLLAppContent : ClientAppContent
	{
		/// <summary>
		/// Returns the TagName, AveragePeriod and BadFlagFrozenValues columns that changed since
		/// the caller's stamps. arrTimeStamp needs at least five slots: 0 tag added, 1 tag deleted,
		/// 2 TagName, 3 AveragePeriod, 4 BadFlagFrozenValues. rsTags stays null when HasOrder is
		/// true and nothing changed; otherwise it holds TID plus the changed columns, sorted by
		/// iOrder.
		/// </summary>
		public static string GetTagAveragePeriodCheckFrozen(string sPw, bool HasOrder, ref double[] arrTimeStamp, short iOrder, out DataTable rsTags)
		{
			string ReturnStr = string.Empty;
            // One flag per arrTimeStamp slot; a true flag means that slot's category changed after
            // the caller's stamp, so its columns are re-read and the slot is restamped.
            bool[] IsTagInfoRetrieved = new bool[5];
			// II ends up true only when no flag at all is set, meaning the caller's copy is
			// current.
			bool II = false;
			string StrSQL;
			double dTempTimeStamp = 0.0;
			string Str1 = string.Empty;

			rsTags = null;
			int I = 0;
			II = true;
			IsTagInfoRetrieved[0] = false;
			IsTagInfoRetrieved[1] = false;
			IsTagInfoRetrieved[2] = false;
			IsTagInfoRetrieved[3] = false;
            IsTagInfoRetrieved[4] = false;
			try
			{
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}

				// A caller stamp lower than the configuration's change stamp means the caller's
				// copy is older; for example arrTimeStamp[0] = 45000.25 against a Tag_Added stamp
				// of 45000.5 sets flag 0.
				if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
				{
					IsTagInfoRetrieved[0] = true;
				}
				if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
				{
					IsTagInfoRetrieved[1] = true;
				}

				// A newer tag addition needs every column of the group, so all flags from index 2
				// up are set and the per-column checks are skipped; flags 0 and 1 themselves add
				// no columns to the query.
				if (IsTagInfoRetrieved[0])
				{
					//Retrieve Info on add
					for (I = 2; I <= IsTagInfoRetrieved.Length - 1; I++)
					{
						IsTagInfoRetrieved[I] = true;
					}
				}
				else
				{
					if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
					{
						IsTagInfoRetrieved[2] = true;
					}
					if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_AveragePeriod")))
					{
						IsTagInfoRetrieved[3] = true;
					}
					if (arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_BadFlagFrozenValues")))
					{
						IsTagInfoRetrieved[4] = true;
					}
				}

				II = true;
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						II = false;
						break;
					}
				}
				// With a sorted set already held (HasOrder) and nothing stale, the method returns
				// success with rsTags null and the caller keeps its rows. With HasOrder false the
				// query still runs, and with no flags set it returns only TID in the requested
				// order.
				if (HasOrder & II)
				{
					goto MyExit;
				}

				// TID is always the first column; a deletion alone (flag 1) yields a TID-only
				// result listing the tags that still exist.
				StrSQL = "SELECT TID";
				if (IsTagInfoRetrieved[2])
				{
					StrSQL = StrSQL + ", TagName, TagNameUserEntered";
				}
				if (IsTagInfoRetrieved[3])
				{
					StrSQL = StrSQL + ", AveragePeriod, AveragePeriodUserEntered";
				}
				if (IsTagInfoRetrieved[4])
				{
					StrSQL = StrSQL + ", BadFlagFrozenValues, BadFlagFrozenValuesUserEntered";
				}
				// iOrder must equal the order index AOLSystemHelper.GetOrderIndex gives for one of
				// the listed Tags columns; any other value ends with the localized
				// UnknownSortingOrder message and no query.
				Str1 = string.Empty;
				if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
				{
					Str1 = " FROM Tags ORDER BY TID";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
				{
					Str1 = " FROM Tags ORDER BY TagName";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "AveragePeriod"))
				{
					Str1 = " FROM Tags ORDER BY AveragePeriod";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "BadFlagFrozenValues"))
				{
					Str1 = " FROM Tags ORDER BY BadFlagFrozenValues";
				}
				else
				{
					ReturnStr = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto MyExit;
				}
				StrSQL = StrSQL + Str1;

				// The read time is taken before the query runs, so anything stamped after this
				// moment still compares newer on the next call.
				dTempTimeStamp = DateTime.Now.ToOADate();
				// The lock serializes use of the configuration-database connection among all code
				// that takes m_cnCfgDBSQLLockObject.
				lock (m_cnCfgDBSQLLockObject)
				{
					ReturnStr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), StrSQL, out rsTags);
				}

				// A non-empty result from GetCliRS is error text; the stamps are left as they
				// were, so the same columns are requested again next time.
				if (ReturnStr.Length > 0)
				{
					goto MyExit;
				}
				// Only flagged slots receive the new stamp and the others keep their older values;
				// arrTimeStamp is passed by ref, so the caller's array changes in place.
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						arrTimeStamp[I] = dTempTimeStamp;
					}
				}
			}
			catch (System.Exception excep)
			{
				// Any exception, including an index error from an arrTimeStamp shorter than five
				// slots, becomes the returned message followed by its stack trace.
				ReturnStr = excep.Message + "\r\n" + excep.StackTrace;
				goto MyExit;
			}
		MyExit:;

			// On any error the table is released, so a non-empty return never comes with a
			// non-null rsTags. The suffix "Routine=" plus the class name and the method signature
			// text from MethodBase is appended.
			if (ReturnStr.Length > 0)
			{
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}
				ReturnStr = ReturnStr + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return ReturnStr;
		}

		/// <summary>
		/// Same incremental read for the validation columns, but TimeStamp needs fifteen slots: 0
		/// added, 1 deleted, and 2 through 14 in the order of the checks below. It first fetches
		/// the custom units into rsUnits through GetCustomUnits, which takes UnitsTimeStamp. On
		/// success either table may be null; on failure both are null.
		/// </summary>
		public static string GetValid(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags, ref double UnitsTimeStamp, out DataTable rsUnits)
		{
			string ReturnStr = string.Empty;
			// Fifteen flags, one per TimeStamp slot, all cleared by the loop below before any
			// comparison.
			bool[] IsTagInfoRetrieved = new bool[15];
			bool HasUnitsStatic = false;
			bool II = false;
			string StrSQL;
			double dTempTimeStamp = 0.0;
			string Str1 = string.Empty;

			rsUnits = null;
			rsTags = null;
			int I = 0;
			HasUnitsStatic = false;
			II = true;
			for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
			{
				IsTagInfoRetrieved[I] = false;
			}
			HasUnitsStatic = false;
			try
			{
				if (rsUnits != null)
				{
					rsUnits.Clear();
					rsUnits.Dispose();
					rsUnits = null;
				}
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}

				// Units are read first; a units failure ends the call before any tag stamp is
				// compared or changed.
				ReturnStr = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
				if (ReturnStr.Length > 0)
				{
					goto MyExit;
				}
				// HasUnitsStatic records whether GetCustomUnits handed back a units table, which
				// the skip test below depends on.
				HasUnitsStatic = false;
				if (rsUnits != null)
				{
					HasUnitsStatic = true;
				}

				if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
				{
					IsTagInfoRetrieved[0] = true;
				}
				if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
				{
					IsTagInfoRetrieved[1] = true;
				}

				if (IsTagInfoRetrieved[0])
				{
					//Retrieve TagValidation Info on add
					for (I = 2; I <= IsTagInfoRetrieved.Length - 1; I++)
					{
						IsTagInfoRetrieved[I] = true;
					}
				}
				else
				{
					if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
					{
						IsTagInfoRetrieved[2] = true;
					}
					if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description")))
					{
						IsTagInfoRetrieved[3] = true;
					}
					if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SourceUnits")))
					{
						IsTagInfoRetrieved[4] = true;
					}
					if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_WeightGood")))
					{
						IsTagInfoRetrieved[5] = true;
					}
					if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_WeightBad")))
					{
						IsTagInfoRetrieved[6] = true;
					}
					if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_LowLimit")))
					{
						IsTagInfoRetrieved[7] = true;
					}
					if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_LowLimitClampFlag")))
					{
						IsTagInfoRetrieved[8] = true;
					}
					if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_UpperLimit")))
					{
						IsTagInfoRetrieved[9] = true;
					}
					if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_UpperLimitClampFlag")))
					{
						IsTagInfoRetrieved[10] = true;
					}
					// A stale UnitType also flags SourceUnits (slot 4), so SourceUnits is re-read
					// and restamped whenever UnitType is. With only slot 11 stale, the select is
					// TID, SourceUnits, SourceUnitsUserEntered, UnitType, UnitTypeUserEntered,
					// because columns follow index order.
					if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_UnitType")))
					{
						IsTagInfoRetrieved[11] = true;
						IsTagInfoRetrieved[4] = true;
					}
					if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_PhysicalTypeDisplayName")))
					{
						IsTagInfoRetrieved[12] = true;
					}
					if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType")))
					{
						IsTagInfoRetrieved[13] = true;
					}
					if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_BadFlagFrozenValues")))
					{
						IsTagInfoRetrieved[14] = true;
					}
				}

				II = true;
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						II = false;
						break;
					}
				}
				// Even with no stale tag column, a returned units table combined with the
				// SourceUnits order forces the query. That order sorts tags by the joined
				// Units.Name, so a units change can reorder rows without any tag stamp changing.
				if (HasOrder & II)
				{
					if (!HasUnitsStatic || iOrder != AOLSystemHelper.GetOrderIndex("Tags", "SourceUnits"))
					{
						goto MyExit;
					}
				}

				StrSQL = "SELECT TID";
				if (IsTagInfoRetrieved[2])
				{
					StrSQL = StrSQL + ", TagName, TagNameUserEntered";
				}
				if (IsTagInfoRetrieved[3])
				{
					StrSQL = StrSQL + ", Description, DescriptionUserEntered";
				}
				if (IsTagInfoRetrieved[4])
				{
					StrSQL = StrSQL + ", SourceUnits, SourceUnitsUserEntered";
				}
				if (IsTagInfoRetrieved[5])
				{
					StrSQL = StrSQL + ", WeightGood, WeightGoodUserEntered";
				}
				if (IsTagInfoRetrieved[6])
				{
					StrSQL = StrSQL + ", WeightBad, WeightBadUserEntered";
				}
				if (IsTagInfoRetrieved[7])
				{
					StrSQL = StrSQL + ", LowLimit, LowLimitUserEntered";
				}
				if (IsTagInfoRetrieved[8])
				{
					StrSQL = StrSQL + ", LowLimitClampFlag, LowLimitClampFlagUserEntered";
				}
				if (IsTagInfoRetrieved[9])
				{
					StrSQL = StrSQL + ", UpperLimit, UpperLimitUserEntered";
				}
				if (IsTagInfoRetrieved[10])
				{
					StrSQL = StrSQL + ", UpperLimitClampFlag, UpperLimitClampFlagUserEntered";
				}
				if (IsTagInfoRetrieved[11])
				{
					StrSQL = StrSQL + ", UnitType, UnitTypeUserEntered";
				}
				if (IsTagInfoRetrieved[12])
				{
					// PhysicalTypeDisplayName is the one column in this group selected without a
					// UserEntered companion.
					StrSQL = StrSQL + ", PhysicalTypeDisplayName";
				}
				if (IsTagInfoRetrieved[13])
				{
					StrSQL = StrSQL + ", TagType, TagTypeUserEntered";
				}
				if (IsTagInfoRetrieved[14])
				{
					StrSQL = StrSQL + ", BadFlagFrozenValues, BadFlagFrozenValuesUserEntered";
				}

				// Only the listed columns can be sorted on; PhysicalTypeDisplayName and TagType
				// can be selected but end in UnknownSortingOrder if chosen as iOrder.
				Str1 = string.Empty;
				if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
				{
					Str1 = " FROM Tags ORDER BY TID";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
				{
					Str1 = " FROM Tags ORDER BY TagName";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Description"))
				{
					Str1 = " FROM Tags ORDER BY Description";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "UnitType"))
				{
					// The inner join drops any tag whose UnitType has no matching UnitsTypes.ID,
					// so this order can return fewer rows than the others.
					Str1 = " FROM Tags INNER JOIN UnitsTypes ON Tags.UnitType = UnitsTypes.ID ORDER BY UnitsTypes.UnitsType";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SourceUnits"))
				{
					// Sorts by unit name. The inner joins leave out tags whose SourceUnits and
					// UnitType pair has no matching Units row, or whose unit type is missing from
					// UnitsTypes.
					Str1 = " FROM Tags INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Tags.SourceUnits = Units.UID " + " AND Tags.UnitType = Units.TypeID ORDER BY Units.Name";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "WeightGood"))
				{
					Str1 = " FROM Tags ORDER BY WeightGood";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "WeightBad"))
				{
					Str1 = " FROM Tags ORDER BY WeightBad";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "LowLimit"))
				{
					Str1 = " FROM Tags ORDER BY LowLimit";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "LowLimitClampFlag"))
				{
					Str1 = " FROM Tags ORDER BY LowLimitClampFlag";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "UpperLimit"))
				{
					Str1 = " FROM Tags ORDER BY UpperLimit";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "UpperLimitClampFlag"))
				{
					Str1 = " FROM Tags ORDER BY UpperLimitClampFlag";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "BadFlagFrozenValues"))
				{
					Str1 = " FROM Tags ORDER BY BadFlagFrozenValues";
				}
				else
				{
					ReturnStr = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto MyExit;
				}
				StrSQL = StrSQL + Str1;

				dTempTimeStamp = DateTime.Now.ToOADate();
				lock (m_cnCfgDBSQLLockObject)
				{
					ReturnStr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), StrSQL, out rsTags);
				}

				if (ReturnStr.Length > 0)
				{
					goto MyExit;
				}
				// Same restamping rule as the first method: only flagged slots, and only after
				// GetCliRS succeeded.
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						TimeStamp[I] = dTempTimeStamp;
					}
				}
			}
			catch (System.Exception excep)
			{
				ReturnStr = excep.Message + "\r\n" + excep.StackTrace;
				goto MyExit;
			}
		MyExit:;

			// On error both tables are released, including a units table that GetCustomUnits had
			// already filled.
			if (ReturnStr.Length > 0)
			{
				if (rsUnits != null)
				{
					rsUnits.Clear();
					rsUnits.Dispose();
					rsUnits = null;
				}
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}
				ReturnStr = ReturnStr + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return ReturnStr;
		}

		/// <summary>
		/// Hands the whole read for this group to SQLDBUtils.GetCimIO with the shared configuration
		/// connection, holding the configuration lock for the full call; stamps and rsTags are
		/// whatever that method sets.
		/// </summary>
		public static string GetCimIO(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
		{
			string ReturnStr = "";
			lock (m_cnCfgDBSQLLockObject)
			{
				ReturnStr = AOLUtils.SQLDBUtils.GetCimIO(GetCfgDBCn(), sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
			}
			return ReturnStr;
		}

		/// <summary>
		/// Same pass-through as GetCimIO, to SQLDBUtils.GetFormula, under the same lock.
		/// </summary>
		public static string GetFormula(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
		{
			string ReturnStr = "";
			lock (m_cnCfgDBSQLLockObject)
			{
				ReturnStr = AOLUtils.SQLDBUtils.GetFormula(GetCfgDBCn(), sPw, HasOrder, ref TimeStamp, iOrder, out rsTags);
			}
			return ReturnStr;
		}

		/// <summary>
		/// Incremental read of TagName, SSMethod, SSType, Tolerance, TrendTolerance, HeavyFilter,
		/// LightFilter, SSTimeSpan, TrendOn, SSOutputTag, Section, TagType and Description. It
		/// follows the same stamp, skip and error rules as GetTagAveragePeriodCheckFrozen.
		/// TimeStamp needs fifteen slots: 0 added, 1 deleted, then 2 through 14 in the order of the
		/// checks.
		/// </summary>
		public static string GetSSD(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
		{
			string ReturnStr = string.Empty;
			bool[] IsTagInfoRetrieved = new bool[15];
			bool II = false;
			string StrSQL;
			double dTempTimeStamp = 0.0;
			string Str1 = string.Empty;

			rsTags = null;
			int I = 0;
			II = true;
			for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
			{
				IsTagInfoRetrieved[I] = false;
			}
			try
			{
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}

				if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
				{
					IsTagInfoRetrieved[0] = true;
				}
				if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
				{
					IsTagInfoRetrieved[1] = true;
				}

				// A newer tag addition sets every column flag from index 2 up, so all thirteen
				// columns are selected.
				if (IsTagInfoRetrieved[0])
				{
					//Retrieve SSD Info on add
					for (I = 2; I <= IsTagInfoRetrieved.Length - 1; I++)
					{
						IsTagInfoRetrieved[I] = true;
					}
				}
				else
				{
					if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
					{
						IsTagInfoRetrieved[2] = true;
					}
					if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSMethod")))
					{
						IsTagInfoRetrieved[3] = true;
					}
					if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSType")))
					{
						IsTagInfoRetrieved[4] = true;
					}
					if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Tolerance")))
					{
						IsTagInfoRetrieved[5] = true;
					}
					if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TrendTolerance")))
					{
						IsTagInfoRetrieved[6] = true;
					}
					if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_HeavyFilter")))
					{
						IsTagInfoRetrieved[7] = true;
					}
					if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_LightFilter")))
					{
						IsTagInfoRetrieved[8] = true;
					}
					if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSTimeSpan")))
					{
						IsTagInfoRetrieved[9] = true;
					}
					if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TrendOn")))
					{
						IsTagInfoRetrieved[10] = true;
					}
					if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSOutputTag")))
					{
						IsTagInfoRetrieved[11] = true;
					}
					if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Section")))
					{
						IsTagInfoRetrieved[12] = true;
					}
					if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType")))
					{
						IsTagInfoRetrieved[13] = true;
					}
					if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description")))
					{
						IsTagInfoRetrieved[14] = true;
					}
				}
				II = true;
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						II = false;
						break;
					}
				}
				// No units data is involved here, so the skip depends only on HasOrder and the
				// stale flags.
				if (HasOrder & II)
				{
					goto MyExit;
				}

				StrSQL = "SELECT TID";
				if (IsTagInfoRetrieved[2])
				{
					StrSQL = StrSQL + ", TagName, TagNameUserEntered";
				}
				if (IsTagInfoRetrieved[3])
				{
					StrSQL = StrSQL + ", SSMethod, SSMethodUserEntered";
				}
				if (IsTagInfoRetrieved[4])
				{
					StrSQL = StrSQL + ", SSType, SSTypeUserEntered";
				}
				if (IsTagInfoRetrieved[5])
				{
					StrSQL = StrSQL + ", Tolerance, ToleranceUserEntered";
				}
				if (IsTagInfoRetrieved[6])
				{
					StrSQL = StrSQL + ", TrendTolerance, TrendToleranceUserEntered";
				}
				if (IsTagInfoRetrieved[7])
				{
					StrSQL = StrSQL + ", HeavyFilter, HeavyFilterUserEntered";
				}
				if (IsTagInfoRetrieved[8])
				{
					StrSQL = StrSQL + ", LightFilter, LightFilterUserEntered";
				}
				if (IsTagInfoRetrieved[9])
				{
					StrSQL = StrSQL + ", SSTimeSpan, SSTimeSpanUserEntered";
				}
				if (IsTagInfoRetrieved[10])
				{
					StrSQL = StrSQL + ", TrendOn, TrendOnUserEntered";
				}
				if (IsTagInfoRetrieved[11])
				{
					StrSQL = StrSQL + ", SSOutputTag, SSOutputTagUserEntered";
				}
				if (IsTagInfoRetrieved[12])
				{
					// Section is written as the bracketed identifier [Section], both in the select
					// list and in its ORDER BY.
					StrSQL = StrSQL + ", [Section], SectionUserEntered";
				}
				if (IsTagInfoRetrieved[13])
				{
					StrSQL = StrSQL + ", TagType, TagTypeUserEntered";
				}
				if (IsTagInfoRetrieved[14])
				{
					StrSQL = StrSQL + ", Description, DescriptionUserEntered";
				}

				// Sorting is offered only for the listed columns; TagType and Description can be
				// selected but end in UnknownSortingOrder if chosen as iOrder.
				Str1 = string.Empty;
				if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
				{
					Str1 = " FROM Tags ORDER BY TID";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
				{
					Str1 = " FROM Tags ORDER BY TagName";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SSMethod"))
				{
					Str1 = " FROM Tags ORDER BY SSMethod";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SSType"))
				{
					Str1 = " FROM Tags ORDER BY SSType";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Tolerance"))
				{
					Str1 = " FROM Tags ORDER BY Tolerance";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TrendTolerance"))
				{
					Str1 = " FROM Tags ORDER BY TrendTolerance";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "HeavyFilter"))
				{
					Str1 = " FROM Tags ORDER BY HeavyFilter";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "LightFilter"))
				{
					Str1 = " FROM Tags ORDER BY LightFilter";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SSTimeSpan"))
				{
					Str1 = " FROM Tags ORDER BY SSTimeSpan";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TrendOn"))
				{
					Str1 = " FROM Tags ORDER BY TrendOn";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SSOutputTag"))
				{
					Str1 = " FROM Tags ORDER BY SSOutputTag";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Section"))
				{
					Str1 = " FROM Tags ORDER BY [Section]";
				}
				else
				{
					ReturnStr = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto MyExit;
				}
				StrSQL = StrSQL + Str1;

				// Stamp taken before the locked read, as in the other methods, and copied into
				// flagged slots only on success.
				dTempTimeStamp = DateTime.Now.ToOADate();
				lock (m_cnCfgDBSQLLockObject)
				{
					ReturnStr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), StrSQL, out rsTags);
				}

				if (ReturnStr.Length > 0)
				{
					goto MyExit;
				}
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						TimeStamp[I] = dTempTimeStamp;
					}
				}
			}
			catch (System.Exception excep)
			{
				ReturnStr = excep.Message + "\r\n" + excep.StackTrace;
				goto MyExit;
			}
		MyExit:;

			if (ReturnStr.Length > 0)
			{
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}
				ReturnStr = ReturnStr + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return ReturnStr;
		}

		/// <summary>
		/// Incremental read of TagName, Description, InitTag and TagType with six TimeStamp slots:
		/// 0 added, 1 deleted, 2 TagName, 3 Description, 4 InitTag, 5 TagType. Stamp, skip and
		/// error rules are the same as in GetTagAveragePeriodCheckFrozen.
		/// </summary>
		public static string GetInit(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
		{
			string ReturnStr = string.Empty;
			bool[] IsTagInfoRetrieved = new bool[6];
			bool II = false;
			string StrSQL;
			double dTempTimeStamp = 0.0;
			string Str1 = string.Empty;

			rsTags = null;
			int I = 0;
			for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
			{
				IsTagInfoRetrieved[I] = false;
			}
			try
			{
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}

				if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
				{
					IsTagInfoRetrieved[0] = true;
				}
				if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
				{
					IsTagInfoRetrieved[1] = true;
				}

				if (IsTagInfoRetrieved[0])
				{
					//Retrieve Init Info on add
					for (I = 2; I <= IsTagInfoRetrieved.Length - 1; I++)
					{
						IsTagInfoRetrieved[I] = true;
					}
				}
				else
				{
					if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
					{
						IsTagInfoRetrieved[2] = true;
					}
					if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description")))
					{
						IsTagInfoRetrieved[3] = true;
					}
					if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_InitTag")))
					{
						IsTagInfoRetrieved[4] = true;
					}
					if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType")))
					{
						IsTagInfoRetrieved[5] = true;
					}
				}
				II = true;
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						II = false;
						break;
					}
				}
				// With HasOrder set and all six flags clear, the call returns an empty string and
				// a null rsTags.
				if (HasOrder & II)
				{
					goto MyExit;
				}

				StrSQL = "SELECT TID";
				if (IsTagInfoRetrieved[2])
				{
					StrSQL = StrSQL + ", TagName, TagNameUserEntered";
				}
				if (IsTagInfoRetrieved[3])
				{
					StrSQL = StrSQL + ", Description, DescriptionUserEntered";
				}
				if (IsTagInfoRetrieved[4])
				{
					StrSQL = StrSQL + ", InitTag, InitTagUserEntered";
				}
				if (IsTagInfoRetrieved[5])
				{
					StrSQL = StrSQL + ", TagType, TagTypeUserEntered";
				}

				// TagType can be selected but has no sort branch, so choosing it as iOrder yields
				// UnknownSortingOrder.
				Str1 = string.Empty;
				if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
				{
					Str1 = " FROM Tags ORDER BY TID";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
				{
					Str1 = " FROM Tags ORDER BY TagName";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "Description"))
				{
					Str1 = " FROM Tags ORDER BY Description";
				}
				else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "InitTag"))
				{
					Str1 = " FROM Tags ORDER BY InitTag";
				}
				else
				{
					ReturnStr = AOLLocalization.Properties.Resources.UnknownSortingOrder;
					goto MyExit;
				}
				StrSQL = StrSQL + Str1;

				dTempTimeStamp = DateTime.Now.ToOADate();
				lock (m_cnCfgDBSQLLockObject)
				{
					ReturnStr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), StrSQL, out rsTags);
				}

				if (ReturnStr.Length > 0)
				{
					goto MyExit;
				}
				for (I = 0; I <= IsTagInfoRetrieved.Length - 1; I++)
				{
					if (IsTagInfoRetrieved[I])
					{
						TimeStamp[I] = dTempTimeStamp;
					}
				}
			}
			catch (System.Exception excep)
			{
				ReturnStr = excep.Message + "\r\n" + excep.StackTrace;
				goto MyExit;
			}
		MyExit:;

			// Errors release rsTags and append the routine suffix, matching the other methods.
			if (ReturnStr.Length > 0)
			{
				if (rsTags != null)
				{
					rsTags.Clear();
					rsTags.Dispose();
					rsTags = null;
				}
				ReturnStr = ReturnStr + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
			}

			return ReturnStr;
		}
	}
}

/*
 * Builds the variable grid data for two configuration views: the backup/default/override columns
 * and the bounds/step/validity columns of the Variables table. Both methods first refresh helper
 * tables: custom units, models, and, for bounds, tags. They then compare each caller-held column
 * timestamp with the configuration timestamp for that column. A query is built from only the
 * changed columns plus VarID, sorted by the requested order, and run on the configuration database
 * under a shared lock. Timestamps are stamped only after a successful query. On any error every
 * output table is released and the routine name is appended to the message.
 */
using System;
using System.Data;
using System.Diagnostics;
using ASCClassLib38;
using AOLUtils;
using APConnect;
using APSERVERDLLLib;
using StringDictionary = System.Collections.Generic.Dictionary<string, string>;
using StringList = System.Collections.Generic.List<string>;

namespace AOLConfigDLL
{
	public partial class ConfigDLLAppContent : ClientAppContent
	{
    /// <summary>
    /// Returns an empty string on success or an error text. TimeStamp needs at least 15 slots,
    /// because slots 0 to 14 are read directly. A shorter array throws inside the try and comes
    /// back as an error string. rs is null when nothing has to be reloaded. Otherwise it holds
    /// VarID plus only the columns whose flags are set. Slots of TimeStamp hold OLE Automation
    /// dates, so a caller starting at 0 gets every column on the first call.
    /// </summary>
    public static string GetVarGBackUp(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] ModelTS, out DataTable rsModels)
    {
      // An empty sResult means success. Every step below checks its length and leaves through
      // break when it is non-empty.
      string sResult = String.Empty;

      // One change flag per caller timestamp slot, all false at first. Slot i is set when the
      // stored configuration timestamp for that column is newer than TimeStamp[i].
      bool[] TSChanged = new bool[TimeStamp.Length];
      // The out tables are nulled before anything can fail, so the cleanup after the loop can test
      // them for null even if an exception comes early.
      rs = null;
      rsModels = null;
      rsUnits = null;

      try
      {
        // The do/while(false) runs exactly once. It lets each failure or early exit use break to
        // reach the shared result handling after the loop.
        do
        {
          // The units and model lists are refreshed before the variables. Their own timestamps are
          // passed by ref and maintained by those helpers. A non-null table is taken below to mean
          // that list was reloaded.
          sResult = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
          if (sResult.Length > 0)
            break;

          bool HasUnitsList = (rsUnits != null);
          sResult = GetModelList(sPw, out rsModels, ref ModelTS);
          if (sResult.Length > 0)
            break;
          bool HasModelList = (rsModels != null);

          // Check which columns are changed
          if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added"))) TSChanged[0] = true;
          // Slot 1 only marks the deleted timestamp as changed. It affects IsTimeStampEqual, so a
          // deletion forces a reload, but no column is projected for it.
          if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted"))) TSChanged[1] = true;

          // A newer added timestamp flags every column slot from 2 upward, so the whole row set is
          // refetched with all columns.
          if (TSChanged[0])
          {
            for (int i = 2; i < TSChanged.Length; i++)
              TSChanged[i] = true;
          }
          else
          {
            if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
            {
              TSChanged[2] = true;
              // A name change also flags the last slot. For a 15-slot array that is index 14, so
              // Variables.MID is projected together with the name.
              TSChanged[TSChanged.GetUpperBound(0)] = true;
            }
            if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName"))) TSChanged[3] = true;
            if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType"))) TSChanged[4] = true;
            if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits"))) TSChanged[5] = true;
            if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BadDataFlag"))) TSChanged[6] = true;
            if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DefaultValue"))) TSChanged[7] = true;
            if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DefaultCharVal"))) TSChanged[8] = true;
            if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_OverrideFlag"))) TSChanged[9] = true;
            if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_OverrideValue"))) TSChanged[10] = true;
            if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ParamFlag"))) TSChanged[11] = true;
            if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ParamValue"))) TSChanged[12] = true;
            if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType"))) TSChanged[13] = true;
            if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID"))) TSChanged[14] = true;
          }

          // Stays true only when no flag at all is set. A single changed slot, including the
          // deleted slot, makes the method query.
          bool IsTimeStampEqual = true;
          for (int i = 0; i < TSChanged.Length; i++)
          {
            if (TSChanged[i])
            {
              IsTimeStampEqual = false;
              break;
            }
          }
          // If caller has order, the timestamps are equal, and the order does not depend on a refreshed list, don't retrieve any records.
          if (HasOrder && IsTimeStampEqual)
          {
            // For this early exit, the requested order must not be a units order while the units
            // list was refreshed, and must not be MID while the models list was refreshed.
            // Otherwise the query still runs, even with only VarID, so the caller can re-sort.
            if (!(HasUnitsList && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType") ||
              iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))) &&
              !(HasModelList && iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID")))
            {
              // Leaves with sResult empty and rs null. The caller gets success with no variable
              // rows and keeps its timestamps unchanged.
              break;
            }
          }

          // Project list
          var sQuery = "SELECT VarID";
          // Each set flag appends its column and, where present, its UserEntered companion.
          // Example: with only flags 2 and 5 set, the projection is "SELECT VarID, Variables.Name,
          // Variables.NameUserEntered, VariableUnits, VariableUnitsUserEntered".
          if (TSChanged[2])
          {
            sQuery += ", Variables.Name, Variables.NameUserEntered";
          }
          if (TSChanged[3])
          {
            sQuery += ", PhysicalTypeDisplayName";
          }
          if (TSChanged[4])
          {
            sQuery += ", VarUnitsType, VarUnitsTypeUserEntered";
          }
          if (TSChanged[5])
          {
            sQuery += ", VariableUnits, VariableUnitsUserEntered";
          }
          if (TSChanged[6])
          {
            sQuery += ", BadDataFlag, BadDataFlagUserEntered";
          }
          if (TSChanged[7])
          {
            sQuery += ", DefaultValue, DefaultValueUserEntered";
          }
          if (TSChanged[8])
          {
            sQuery += ", DefaultCharVal, DefaultCharValUserEntered";
          }
          if (TSChanged[9])
          {
            sQuery += ", OverrideFlag, OverrideFlagUserEntered";
          }
          if (TSChanged[10])
          {
            sQuery += ", OverrideValue, OverrideValueUserEntered";
          }
          if (TSChanged[11])
          {
            sQuery += ", ParamFlag, ParamFlagUserEntered";
          }
          if (TSChanged[12])
          {
            sQuery += ", ParamValue, ParamValueUserEntered";
          }
          if (TSChanged[13])
          {
            sQuery += ", VariableType";
          }
          if (TSChanged[14])
          {
            // The MID and Name columns are table-qualified because the MID and VariableUnits sorts
            // join Models and Units, which have their own MID and Name columns.
            sQuery += ", Variables.MID";
          }

          // The trailing space matters, because the ORDER BY and INNER JOIN texts below are
          // appended directly after it.
          var VarOrder = " FROM Variables ";
          if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
          {
            VarOrder += "ORDER BY VarID";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
          {
            VarOrder += "ORDER BY Name";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
          {
            // The VarUnitsType order sorts by PhysicalTypeDisplayName, not by the type id column
            // itself.
            VarOrder += "ORDER BY PhysicalTypeDisplayName";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
          {
            // The VariableUnits order replaces the FROM clause with a join to Units and
            // UnitsTypes, matching both unit id and type id, so rows sort by unit name. Variables
            // with no matching unit are dropped by the inner join.
            VarOrder = " FROM Variables";
            VarOrder += " INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID)";
            VarOrder += " ON Variables.VariableUnits = Units.UID ";
            VarOrder += " AND Variables.VarUnitsType = Units.TypeID";
            VarOrder += " ORDER BY Units.Name";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BadDataFlag"))
          {
            VarOrder += "ORDER BY BadDataFlag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DefaultValue"))
          {
            VarOrder += "ORDER BY DefaultValue";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DefaultCharVal"))
          {
            VarOrder += "ORDER BY DefaultCharVal";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "OverrideFlag"))
          {
            VarOrder += "ORDER BY OverrideFlag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "OverrideValue"))
          {
            VarOrder += "ORDER BY OverrideValue";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ParamFlag"))
          {
            VarOrder += "ORDER BY ParamFlag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ParamValue"))
          {
            VarOrder += "ORDER BY ParamValue";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
          {
            // The MID order joins Models and sorts by model name, then by variable name within
            // each model. Variables with no matching model are left out.
            VarOrder += "INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
          }
          else
          {
            // An order index that matches no branch becomes an error. This ends the method through
            // the cleanup path with no query run.
            sResult = AOLLocalization.Properties.Resources.UnknownSortingOrder;
            break;
          }
          sQuery += VarOrder;

          // The current time is taken before the query runs. A configuration change made while the
          // query is in flight keeps a newer stored timestamp, so that column is reloaded on the
          // next call.
          double ct = DateTime.Now.ToOADate();
          // The lock serializes use of the shared configuration database connection with the
          // class's other queries.
          lock (m_cnCfgDBSQLLockObject)
          {
            sResult = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sQuery, out rs);
          }

          if (sResult.Length > 0)
            break;

          // Only the flagged slots get the new time, and only after the query succeeded. A failed
          // query leaves all caller timestamps as they were, so the next call retries the same
          // columns.
          for (int i = 0; i < TSChanged.Length; i++)
          {
            if (TSChanged[i])
              TimeStamp[i] = ct;
          }
        } while (false);
      }
      catch (Exception ex)
      {
        // Any exception, including an index error from a short timestamp array, becomes the
        // message plus stack trace and goes through the same cleanup.
        sResult = ex.Message + "\r\n" + ex.StackTrace;
      }

      // On any error the caller receives no partial data. Every out table that was filled is
      // cleared and set to null.
      if (sResult.Length > 0)
      {
        if (rsUnits != null)
        {
          rsUnits.Clear();
          rsUnits.Clear();
          rsUnits = null;
        }
        if (rs != null)
        {
          rs.Clear();
          rs.Dispose();
          rs = null;
        }

        if (rsModels != null)
        {
          rsModels.Clear();
          rsModels.Dispose();
          rsModels = null;
        }
        // The class name and the method signature are appended so the caller's error text shows
        // which routine failed.
        sResult = sResult + "\r\nRoutine=" + System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodInfo.GetCurrentMethod().ToString();
      }
      return sResult;
    }

    /// <summary>
    /// Same flow as GetVarGBackUp, for the bounds, step and validity-limit columns. It also
    /// refreshes the tag list. TimeStamp needs at least 20 slots, because slots 0 to 19 are read.
    /// The tag list's timestamps travel by ref in TagTS, and its table comes back in rsTags.
    /// </summary>
    public static string GetVarGBounds(string sPw, bool HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs,
                                ref double UnitsTimeStamp, out DataTable rsUnits,
                                ref double[] TagTS, out DataTable rsTags,
                                ref double[] ModelTS, out DataTable rsModels)
    {
      string sResult = String.Empty;

      // One change flag per caller slot, which is set below when the stored configuration
      // timestamp for that column is newer.
      bool[] TSChanged = new bool[TimeStamp.Length];
      rsUnits = null;
      rs = null;
      rsTags = null;
      rsModels = null;

      try
      {
        do
        {
          // The order of refreshes is units, tags, then models. Any failure stops the chain before
          // later lists are fetched, and the tables already filled are released in cleanup.
          sResult = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
          if (sResult.Length > 0)
            break;

          bool HasUnitsList = (rsUnits != null);

          sResult = GetTagList(sPw, out rsTags, ref TagTS);
          if (sResult.Length > 0)
            break;
          bool HasTagList = (rsTags != null);

          sResult = GetModelList(sPw, out rsModels, ref ModelTS);
          if (sResult.Length > 0)
            break;
          bool HasModelList = (rsModels != null);


          // Check which columns are changed
          if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added"))) TSChanged[0] = true;
          if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted"))) TSChanged[1] = true;

          // A newer added timestamp flags every slot from 2 upward, so every column is fetched
          // again.
          if (TSChanged[0])
          {
            for (int i = 2; i < TSChanged.Length; i++)
              TSChanged[i] = true;
          }
          else
          {
            if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
            {
              TSChanged[2] = true;
              // The last slot is flagged together with the name. For a 20-slot array that is index
              // 19, Variables.MID.
              TSChanged[TSChanged.GetUpperBound(0)] = true;
            }
            if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName"))) TSChanged[3] = true;
            if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType"))) TSChanged[4] = true;
            if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits"))) TSChanged[5] = true;
            // Slots 6 to 13 pair each bound's tag column with its flag column: upper 1, upper 2,
            // lower 1, lower 2. Each slot adds its column and its UserEntered companion to the
            // projection.
            if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsUpper1Tag"))) TSChanged[6] = true;
            if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsUpper1Flag"))) TSChanged[7] = true;
            if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsUpper2Tag"))) TSChanged[8] = true;
            if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsUpper2Flag"))) TSChanged[9] = true;
            if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsLower1Tag"))) TSChanged[10] = true;
            if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsLower1Flag"))) TSChanged[11] = true;
            if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsLower2Tag"))) TSChanged[12] = true;
            if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_BoundsLower2Flag"))) TSChanged[13] = true;
            if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Step"))) TSChanged[14] = true;
            if (TimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_StepCase"))) TSChanged[15] = true;
            if (TimeStamp[16] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_OptCaseValidityLowerLimit"))) TSChanged[16] = true;
            if (TimeStamp[17] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_OptCaseValidityUpperLimit"))) TSChanged[17] = true;
            if (TimeStamp[18] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType"))) TSChanged[18] = true;
            if (TimeStamp[19] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID"))) TSChanged[19] = true;
          }

          // Check if timestamp is equal
          bool IsTimeStampEqual = true;
          for (int i = 0; i < TSChanged.Length; i++)
          {
            if (TSChanged[i])
            {
              IsTimeStampEqual = false;
              break;
            }
          }
          // If caller has order, the timestamps are equal, and the order does not depend on a refreshed list, don't retrieve any records.
          if (HasOrder && IsTimeStampEqual)
          {
            // A refreshed tag list keeps the query alive for the four bound tag orders and for
            // Step. A refreshed units list does the same for VarUnitsType, and a refreshed model
            // list for MID. Any other order with all flags clear exits early.
            if (!(HasUnitsList && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType") ||
              iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))) &&
              !(HasTagList && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsUpper1Tag") ||
              iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsUpper2Tag") ||
              iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsLower1Tag") ||
              iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsLower2Tag") ||
              iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Step")
              )) &&
              !(HasModelList && iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID")))
            {
              // Early exit with sResult empty and rs null, which tells the caller that nothing
              // changed.
              break;
            }
          }

          // Project list
          var sQuery = "SELECT VarID";
          // The projection always starts with VarID and grows by one column group per set flag.
          // With no flags set beyond slot 1, only VarID is returned.
          if (TSChanged[2])
          {
            sQuery += ", Variables.Name, Variables.NameUserEntered";
          }
          if (TSChanged[3])
          {
            sQuery += ", PhysicalTypeDisplayName";
          }
          if (TSChanged[4])
          {
            sQuery += ", VarUnitsType, VarUnitsTypeUserEntered";
          }
          if (TSChanged[5])
          {
            sQuery += ", VariableUnits, VariableUnitsUserEntered";
          }
          if (TSChanged[6])
          {
            sQuery += ", BoundsUpper1Tag, BoundsUpper1TagUserEntered";
          }
          if (TSChanged[7])
          {
            sQuery += ", BoundsUpper1Flag, BoundsUpper1FlagUserEntered";
          }
          if (TSChanged[8])
          {
            sQuery += ", BoundsUpper2Tag, BoundsUpper2TagUserEntered";
          }
          if (TSChanged[9])
          {
            sQuery += ", BoundsUpper2Flag, BoundsUpper2FlagUserEntered";
          }
          if (TSChanged[10])
          {
            sQuery += ", BoundsLower1Tag, BoundsLower1TagUserEntered";
          }
          if (TSChanged[11])
          {
            sQuery += ", BoundsLower1Flag, BoundsLower1FlagUserEntered";
          }
          if (TSChanged[12])
          {
            sQuery += ", BoundsLower2Tag, BoundsLower2TagUserEntered";
          }
          if (TSChanged[13])
          {
            sQuery += ", BoundsLower2Flag, BoundsLower2FlagUserEntered";
          }
          if (TSChanged[14])
          {
            sQuery += ", Step, StepUserEntered";
          }
          if (TSChanged[15])
          {
            sQuery += ", StepCase, StepCaseUserEntered";
          }
          if (TSChanged[16])
          {
            sQuery += ", OptCaseValidityLowerLimit, OptCaseValidityLowerLimitUserEntered";
          }
          if (TSChanged[17])
          {
            sQuery += ", OptCaseValidityUpperLimit, OptCaseValidityUpperLimitUserEntered";
          }
          if (TSChanged[18])
          {
            sQuery += ", VariableType";
          }
          if (TSChanged[19])
          {
            sQuery += ", Variables.MID";
          }

          // Here each branch assigns the full FROM and ORDER BY text. The default value is only
          // kept if a later branch reassigns it, because an unmatched order ends in the error
          // branch.
          var VarOrder = " FROM Variables ";
          if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
          {
            VarOrder = " FROM Variables ORDER BY VarID";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
          {
            VarOrder = " FROM Variables ORDER BY Name";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
          {
            VarOrder = " FROM Variables ORDER BY PhysicalTypeDisplayName";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
          {
            // Joins Units and UnitsTypes to sort by unit name. Only variables whose unit id and
            // type id match a Units row are returned.
            VarOrder = " FROM Variables";
            VarOrder += " INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID)";
            VarOrder += " ON Variables.VariableUnits = Units.UID ";
            VarOrder += " AND Variables.VarUnitsType = Units.TypeID";
            VarOrder += " ORDER BY Units.Name";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsUpper1Tag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsUpper1Tag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsUpper1Flag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsUpper1Flag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsUpper2Tag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsUpper2Tag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsUpper2Flag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsUpper2Flag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsLower1Tag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsLower1Tag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsLower1Flag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsLower1Flag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsLower2Tag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsLower2Tag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "BoundsLower2Flag"))
          {
            VarOrder = " FROM Variables ORDER BY BoundsLower2Flag";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Step"))
          {
            VarOrder = " FROM Variables ORDER BY Step";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "StepCase"))
          {
            VarOrder = " FROM Variables ORDER BY StepCase";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "OptCaseValidityLowerLimit"))
          {
            VarOrder = " FROM Variables ORDER BY OptCaseValidityLowerLimit";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "OptCaseValidityUpperLimit"))
          {
            VarOrder = " FROM Variables ORDER BY OptCaseValidityUpperLimit";
          }
          else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
          {
            // Joins Models to sort by model name, then by variable name. Variables without a
            // matching model are not returned.
            VarOrder = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
          }
          else
          {
            // An unrecognized order index is reported as an error and no query runs.
            sResult = AOLLocalization.Properties.Resources.UnknownSortingOrder;
            break;
          }
          sQuery += VarOrder;

          // The time is captured before the query, so changes landing during the query are picked
          // up again on the next call.
          double ct = DateTime.Now.ToOADate();
          lock (m_cnCfgDBSQLLockObject)
          {
            // The query runs under the configuration-database lock shared with the class's other
            // SQL calls.
            sResult = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sQuery, out rs);
          }

          if (sResult.Length > 0)
            break;

          // Flagged slots take the pre-query time only after success. Unflagged slots keep the
          // caller's earlier value.
          for (int i = 0; i < TSChanged.Length; i++)
          {
            if (TSChanged[i])
              TimeStamp[i] = ct;
          }
        } while (false);
      }
      catch (Exception ex)
      {
        // Exceptions are turned into the result text, so the method reports errors through its
        // return value and not by throwing.
        sResult = ex.Message + "\r\n" + ex.StackTrace;
      }

      // On failure all four out tables are emptied and set to null, so the caller never sees a mix
      // of refreshed and stale lists.
      if (sResult.Length > 0)
      {
        if (rsUnits != null)
        {
          rsUnits.Clear();
          rsUnits.Clear();
          rsUnits = null;
        }
        if (rs != null)
        {
          rs.Clear();
          rs.Dispose();
          rs = null;
        }
        if (rsTags != null)
        {
          rsTags.Clear();
          rsTags.Dispose();
          rsTags = null;
        }
        if (rsModels != null)
        {
          rsModels.Clear();
          rsModels.Dispose();
          rsModels = null;
        }
        // The class name and method signature are added so the message identifies the failing
        // routine.
        sResult = sResult + "\r\nRoutine=" + System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodInfo.GetCurrentMethod().ToString();
      }
      return sResult;
    }
	}
}

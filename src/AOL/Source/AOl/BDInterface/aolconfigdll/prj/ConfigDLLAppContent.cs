/*
 * Builds incremental, sorted snapshots of the Variables table in the Cfg database for two column
 * sets: one with optimizer and control columns, and one with DMC limit and set-point columns. Each
 * method first fetches the custom units, tag and model lists through helpers that keep their own
 * timestamps. It then compares the caller's per-column timestamp array with the Cfg change
 * timestamps to decide which column groups to re-read. When nothing changed and the requested sort
 * order does not depend on a re-fetched list, it returns at once with no table. Otherwise it
 * assembles a SELECT with an ORDER BY chosen by iOrder, runs it under a shared lock, and advances
 * the caller's timestamps for the columns it read. Failures are reported as text rather than
 * thrown, and an empty return string means success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using AOLLocalization;
using AOLUtils;

namespace AOLConfigDLL
{
    /// <summary>
    /// Interface for AOLConfig.dll that defines all functions which are commons to both Classic and AOLClient applications
    /// </summary>
    [CLSCompliant(false)]
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Returns a sorted variable list with the predefined field order
        /// </summary>
        /// <param name="sPw">Password for opening Cfg database</param>
        /// <param name="HasOrder">True: the list will be sorted out based on the order index</param>
        /// <param name="iOrder">Value from 0 to the number of order ending in 0</param>
        /// <param name="TimeStamp">Time stamps of the records, Timestamp(i) for Timestamp(i+1) must be -1</param>
        /// <param name="rs">The requested list  sorted based on the predefined field order</param>
        /// <param name="UnitsTimeStamp">Time stamps of units defined in Cfg database</param>
        /// <param name="rsUnits">List of available units</param>
        /// <param name="TagTS">Time stamps of tags defined in Cfg database</param>
        /// <param name="rsTags">List of tags</param>
        /// <param name="ModelTS">Time stamps of models defined in Cfg database</param>
        /// <param name="rsModels">List of defined models</param>
        /// <status>@053 Reviewed 2/1/2006</status>
        public static string GetVarGOptIn(string sPw, bool HasOrder, short iOrder, ref double[] TimeStamp, out DataTable rs,
            ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            // Every helper call below reports failure through a non-empty string, so each step is
            // checked with Length and any text jumps to ErrHandle.
            string sReturn = string.Empty; // sReturn = 0 means OK, if <> 0 it's an error string
            // Holds 22 flags, indexed 0..21, and flag k pairs with TimeStamp[k]. Index 0 means
            // rows were added, 1 means rows were deleted, and 2..21 each stand for one column
            // group. The caller's TimeStamp array must hold at least 22 entries; a shorter one
            // throws IndexOutOfRangeException, which the catch turns into error text.
            bool[] UpdateField = new bool[21 + 1];

            // The out tables must be assigned before any goto or return; null tells the caller
            // that no table came back.
            rs = null;
            rsModels = null;
            rsTags = null;
            rsUnits = null;

            try
            {
                // Get custom units that a user has defined
                sReturn = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                // Jumping here on failure still runs the cleanup in ErrHandle, which releases any
                // table already returned by an earlier helper.
                if (sReturn.Length > 0) goto ErrHandle;
                // True whenever GetCustomUnits handed back a table. It is used only later, to
                // decide whether a cached list sorted by units type has become stale.
                bool bIsUnitsChanged = (rsUnits == null) ? false : true;

                // Get tags that has been entered from OQ
                sReturn = GetTagList(sPw, out rsTags, ref TagTS);
                if (sReturn.Length > 0) goto ErrHandle;
                // True whenever GetTagList returned a table. It later forces a re-query if the
                // current sort column is one of the tag-bearing columns.
                bool bIsTagsChanged = (rsTags == null) ? false : true;

                // Get model collection, note from this subroutine its Timestamp is always non-zero, i.e. value changed
                sReturn = GetModelList(sPw, out rsModels, ref ModelTS);
                if (sReturn.Length > 0) goto ErrHandle;
                // True whenever GetModelList returned a table. It matters only when the list is
                // sorted by model (the MID order).
                bool bIsModelsChanged = (rsModels == null) ? false : true;

                // TimeStamp(i) >= all timestamps(i+1) -> items were eigther variable added, variable deleted
                // Each i must equal to the timestamp array index in Public Sub SetCfgDBVarTimeStamp(TimeStamp() As Double)
                // Each i must equal to the timestamp array index in Public Sub GetCfgDBVarTimeStamp(TimeStamp() As Double)
                // Check to see if variables have been added or deleted from Cfg database
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    UpdateField[0] = true;

                // Any rows have been deleted from Cfg database?
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    UpdateField[1] = true;

                // If variable rows has been eigther added or deleted, update the whole collection,
                // i.e. the first field and all of the remaining fields
                if (UpdateField[0])
                {
                    // An added row makes every column group 2..21 be fetched again. UpdateField[1]
                    // keeps whatever the deletion check set, so it is not forced here.
                    for (int k = 2; k < UpdateField.Length; k++)
                        UpdateField[k] = true;
                }
                else
                {
                    // A name change also sets the last flag (index 21, the MID group), so
                    // Variables.MID is always selected together with the names.
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        UpdateField[2] = true;
                        UpdateField[UpdateField.GetUpperBound(0)] = true;
                    }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName")))
                        UpdateField[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType")))
                        UpdateField[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits")))
                        UpdateField[5] = true;
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_StartPosition")))
                        UpdateField[6] = true;
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_OptDV")))
                        UpdateField[7] = true;
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_OptDVFlag")))
                        UpdateField[8] = true;
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV1")))
                        UpdateField[9] = true;
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV1Flag")))
                        UpdateField[10] = true;
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV2")))
                        UpdateField[11] = true;
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV2Flag")))
                        UpdateField[12] = true;
                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV3")))
                        UpdateField[13] = true;
                    if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV3Flag")))
                        UpdateField[14] = true;
                    if (TimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ActionForOffOptOnCtrl")))
                        UpdateField[15] = true;
                    if (TimeStamp[16] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ActionForOffOptOffCtrl")))
                        UpdateField[16] = true;
                    if (TimeStamp[17] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ManipulatedPair")))
                        UpdateField[17] = true;
                    if (TimeStamp[18] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ControlledPair")))
                        UpdateField[18] = true;
                    if (TimeStamp[19] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_WeightTag")))
                        UpdateField[19] = true;
                    if (TimeStamp[20] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        UpdateField[20] = true;
                    if (TimeStamp[21] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        UpdateField[21] = true;
                };

                // Check to see if any field needs to be updated
                bool AllFieldsNeedUpdated = true;
                // The loop clears AllFieldsNeedUpdated on the first set flag. The variable
                // therefore stays true only when no flag at all is set, meaning nothing in
                // Variables changed since the caller's stamps.
                for (int j = 0; j < UpdateField.Length; j++)
                {
                    if (UpdateField[j])
                    {
                        AllFieldsNeedUpdated = false;
                        break;
                    }
                }

                // Update never necessary, client side will use sorted list if HasOrder is True
                // I.e. no unit changes, no element changes that using predefined list, not DMC fields
                // Also refer to corresponding code in AOLConfigDCOM app
                if (HasOrder && AllFieldsNeedUpdated)
                {
                    // When no flag is set and HasOrder is true, this returns early with an empty
                    // string, rs null and TimeStamp untouched. That happens unless the active sort
                    // depends on a list that was just re-fetched: units for the VarUnitsType
                    // order, tags for StartPosition, OptDV, CtrlDV1-3 or WeightTag, and models for
                    // MID. Example: no flags set, rsTags returned, and iOrder is the OptDV order;
                    // the test fails and the query runs as "SELECT VarID FROM Variables ORDER BY
                    // OptDV", giving only the new row order.
                    if ((!bIsUnitsChanged || ((iOrder != AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType")))) &&
                        (!bIsTagsChanged || ((iOrder != AOLSystemHelper.GetOrderIndex("Variables", "StartPosition")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "OptDV")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV1")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV2")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV3")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "WeightTag")))) &&
                        (!bIsModelsChanged || iOrder != AOLSystemHelper.GetOrderIndex("Variables", "MID")))
                        goto ErrHandle;
                }

                // Build the list of fields to select
                string UpdateFieldSQLCommandString = "SELECT VarID";
                // VarID is always selected as the row key. Each set flag then appends its column
                // and, for most groups, the matching UserEntered column. Name is qualified because
                // the units join below brings in Units.Name.
                if (UpdateField[2])
                    UpdateFieldSQLCommandString += ", Variables.Name, Variables.NameUserEntered";
                if (UpdateField[3])
                    UpdateFieldSQLCommandString += ", PhysicalTypeDisplayName";
                if (UpdateField[4])
                    UpdateFieldSQLCommandString += ", VarUnitsType, VarUnitsTypeUserEntered";
                if (UpdateField[5])
                    UpdateFieldSQLCommandString += ", VariableUnits, VariableUnitsUserEntered";
                if (UpdateField[6])
                    UpdateFieldSQLCommandString += ", StartPosition, StartPositionUserEntered";
                if (UpdateField[7])
                    UpdateFieldSQLCommandString += ", OptDV, OptDVUserEntered";
                if (UpdateField[8])
                    UpdateFieldSQLCommandString += ", OptDVFlag, OptDVFlagUserEntered";
                if (UpdateField[9])
                    UpdateFieldSQLCommandString += ", CtrlDV1, CtrlDV1UserEntered";
                if (UpdateField[10])
                    UpdateFieldSQLCommandString += ", CtrlDV1Flag, CtrlDV1FlagUserEntered";
                // GetUpperBound(0) is 21 here, so 21-10 = 11 selects CtrlDV2, down to 21-1 = 20
                // for VariableType. This matches the literal indexes used when the flags were set,
                // but it only holds while the array length stays 22.
                if (UpdateField[UpdateField.GetUpperBound(0) - 10])
                    UpdateFieldSQLCommandString += ", CtrlDV2, CtrlDV2UserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 9])
                    UpdateFieldSQLCommandString += ", CtrlDV2Flag, CtrlDV2FlagUserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 8])
                    UpdateFieldSQLCommandString += ", CtrlDV3, CtrlDV3UserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 7])
                    UpdateFieldSQLCommandString += ", CtrlDV3Flag, CtrlDV3FlagUserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 6])
                    UpdateFieldSQLCommandString += ", ActionForOffOptOnCtrl, ActionForOffOptOnCtrlUserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 5])
                    UpdateFieldSQLCommandString += ", ActionForOffOptOffCtrl, ActionForOffOptOffCtrlUserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 4])
                    UpdateFieldSQLCommandString += ", ManipulatedPair, ManipulatedPairUserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 3])
                    UpdateFieldSQLCommandString += ", ControlledPair, ControlledPairUserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 2])
                    UpdateFieldSQLCommandString += ", WeightTag, WeightTagUserEntered";
                if (UpdateField[UpdateField.GetUpperBound(0) - 1])
                    UpdateFieldSQLCommandString += ", VariableType";
                // Index 21 adds Variables.MID. The column is qualified because the MID sort joins
                // Models, which also has an MID column.
                if (UpdateField[UpdateField.GetUpperBound(0)])
                    UpdateFieldSQLCommandString += ", Variables.MID";

                // Chooses the FROM, JOIN and ORDER BY tail by comparing iOrder with GetOrderIndex
                // for each Variables column in turn; the first match wins.
                string SQLCommandString = string.Empty;
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY VarID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
                {
                    // The VarUnitsType order sorts by the PhysicalTypeDisplayName text, not by the
                    // stored type value.
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY PhysicalTypeDisplayName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
                {
                    // The INNER JOINs keep only variables whose VariableUnits and VarUnitsType
                    // match a Units row with a UnitsTypes entry. Variables without such a match
                    // are left out of rs for this order, which is then by unit name.
                    SQLCommandString =
                        " FROM Variables" +
                        " INNER JOIN (Units INNER JOIN UnitsTypes" +
                        " ON Units.TypeID = UnitsTypes.ID)" +
                        " ON Variables.VariableUnits = Units.UID  AND Variables.VarUnitsType = Units.TypeID" +
                        " ORDER BY Units.Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "StartPosition"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY StartPosition";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "OptDV"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY OptDV";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "OptDVFlag"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY OptDVFlag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV1"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY CtrlDV1";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV1Flag"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY CtrlDV1Flag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV2"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY CtrlDV2";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV2Flag"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY CtrlDV2Flag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV3"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY CtrlDV3";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV3Flag"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY CtrlDV3Flag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ActionForOffOptOnCtrl"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY ActionForOffOptOnCtrl";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ActionForOffOptOffCtrl"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY ActionForOffOptOffCtrl";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ManipulatedPair"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY ManipulatedPair";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ControlledPair"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY ControlledPair";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "WeightTag"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY WeightTag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                {
                    // The INNER JOIN to Models leaves out variables whose MID has no Models row.
                    // The rest are ordered by model name, then by name.
                    SQLCommandString =
                        " FROM Variables INNER JOIN Models" +
                        " ON Variables.MID = Models.MID" +
                        " ORDER BY ModelName, Name";
                }
                else
                {
                    // An iOrder that matches none of the orders above becomes a localized error.
                    // This happens after the units, tags and models tables were fetched, so
                    // ErrHandle releases them.
                    sReturn = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto ErrHandle;
                }

                // Example: only VariableUnits changed and iOrder is the Name order, which gives
                // "SELECT VarID, VariableUnits, VariableUnitsUserEntered FROM Variables ORDER BY
                // Name".
                SQLCommandString = UpdateFieldSQLCommandString + SQLCommandString;

                // The stamp is taken before the query runs. Any Cfg stamp written after this
                // moment still compares greater on the next call, so such a change is fetched
                // again rather than missed.
                double dTimeStamp = DateTime.Now.ToOADate();
                // The lock serializes this query with other code that locks the same object around
                // the Cfg connection returned by GetCfgDBCn.
                lock (m_cnCfgDBSQLLockObject)
                    sReturn = SQLDBUtils.GetCliRS(GetCfgDBCn(), SQLCommandString, out rs);
                if (sReturn.Length > 0) goto ErrHandle;

                // Only the flags that were fetched get the new stamp; the rest keep their old
                // stamps, so later calls still detect their changes. The stamps are written only
                // after a successful query, so on any failure the caller's array is left as it
                // was.
                for (int k = 0; k < UpdateField.Length; k++)
                {
                    if (UpdateField[k])
                        TimeStamp[k] = dTimeStamp;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a TimeStamp array that is too short, becomes
                // message plus stack trace. Control then falls into ErrHandle with non-empty text.
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

        // This label is reached on normal completion, from every goto, and after the catch. With
        // an empty sReturn (success or the early nothing-changed exit) it only returns.
        ErrHandle:
            if (sReturn.Length > 0)
            {
                // On error, every out table that is non-null is emptied and set to null, so the
                // caller never receives partial tables together with an error.
                if (rsUnits != null) { rsUnits.Clear(); rsUnits.Clear(); rsUnits = null; }
                if (rs != null) { rs.Clear(); rs.Dispose(); rs = null; }
                if (rsModels != null) { rsModels.Clear(); rsModels.Dispose(); rsModels = null; }
                if (rsTags != null) { rsTags.Clear(); rsTags.Dispose(); rsTags = null; }
                // Appends the class name and the method signature text obtained through
                // reflection, so the caller can tell which routine failed.
                sReturn = sReturn + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name +
                    "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            // An empty string means success. In that case rs is either the fetched table or null
            // when no refresh was needed.
            return sReturn;
        }

        /// <summary>
        /// Returns a sorted variable list with the predefined field order
        /// </summary>
        /// <param name="sPw">Password for opening Cfg database</param>
        /// <param name="HasOrder">True: the list will be sorted out based on the order index</param>
        /// <param name="iOrder">Value from 0 to the number of order ending in 0</param>
        /// <param name="TimeStamp">Time stamps of the records, Timestamp(i) for Timestamp(i+1) must be -1</param>
        /// <param name="rs">The requested list  sorted based on the predefined field order</param>
        /// <param name="UnitsTimeStamp">Time stamps of units defined in Cfg database</param>
        /// <param name="rsUnits">List of available units</param>
        /// <param name="TagTS">Time stamps of tags defined in Cfg database</param>
        /// <param name="rsTags">List of tags</param>
        /// <param name="ModelTS">Time stamps of models defined in Cfg database</param>
        /// <param name="rsModels">List of defined models</param>
        /// <status>@053 Reviewed 2/2/2006</status>
        public static string GetVarGDMCPSPEC(string sPw, bool HasOrder, short iOrder, ref double[] TimeStamp, out DataTable rs,
            ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            // This method follows the same contract as GetVarGOptIn: an empty string on success,
            // otherwise error text ending with the routine name.
            string sReturn = string.Empty; // sReturn = 0 means OK, if <> 0 it's an error string
            // Holds 16 flags, indexed 0..15, and TimeStamp needs at least 16 entries. From index 6
            // on, the layout differs from GetVarGOptIn (DMC columns instead of optimizer and
            // control columns), so a caller must keep a separate timestamp array for each method.
            bool[] UpdateField = new bool[15 + 1];

            // All four out tables start as null so that every exit path, including the early
            // return, leaves them assigned.
            rs = null;
            rsModels = null;
            rsTags = null;
            rsUnits = null;

            try
            {
                // Get custom units that a user has defined
                sReturn = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                if (sReturn.Length > 0) goto ErrHandle;
                // A non-null units table later marks the VarUnitsType sort as stale.
                bool bIsUnitsChanged = (rsUnits == null) ? false : true;

                // Get tags that has been entered from OQ
                sReturn = GetTagList(sPw, out rsTags, ref TagTS);
                if (sReturn.Length > 0) goto ErrHandle;
                // A non-null tags table later marks the DMC, set-point and flag sorts as stale.
                bool bIsTagsChanged = (rsTags == null) ? false : true;

                // Get model collection, note from this subroutine 
                // its Timestamp is always non-zero, i.e. value changed
                sReturn = GetModelList(sPw, out rsModels, ref ModelTS);
                if (sReturn.Length > 0) goto ErrHandle;
                // A non-null models table matters only when sorting by MID.
                bool bIsModelsChanged = (rsModels == null) ? false : true;

                // TimeStamp(i) >= all timestamps(i+1) -> items were eigther variable added, variable deleted
                // Each i must equal to the timestamp array index in Public Sub SetCfgDBVarTimeStamp(TimeStamp() As Double)
                // Each i must equal to the timestamp array index in Public Sub GetCfgDBVarTimeStamp(TimeStamp() As Double)
                // Check to see if variables have been added or deleted from Cfg database
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    UpdateField[0] = true;

                // Any rows have been deleted from Cfg database?
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    UpdateField[1] = true;

                // If variable rows has been eigther added or deleted, update the whole collection,
                // i.e. the first field and all of the remaining fields
                if (UpdateField[0])
                {
                    // Rows were added, so column groups 2..15 are all re-read; the deletion flag
                    // at index 1 keeps its own result.
                    for (int k = 2; k < UpdateField.Length; k++)
                        UpdateField[k] = true;
                }
                else
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        UpdateField[2] = true;
                        // GetUpperBound(0) is 15 in this array, so a name change also selects the
                        // MID group (Variables.MID).
                        UpdateField[UpdateField.GetUpperBound(0)] = true;
                    }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName")))
                        UpdateField[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType")))
                        UpdateField[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits")))
                        UpdateField[5] = true;
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCLow")))
                        UpdateField[6] = true;
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCLowActive")))
                        UpdateField[7] = true;
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCHigh")))
                        UpdateField[8] = true;
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCHighActive")))
                        UpdateField[9] = true;
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SetPoint")))
                        UpdateField[10] = true;
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCPUpdateFlag")))
                        UpdateField[11] = true;
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCCritical")))
                        UpdateField[12] = true;
                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ObeyStepBoundOnImpl")))
                        UpdateField[13] = true;
                    if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        UpdateField[14] = true;
                    if (TimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        UpdateField[15] = true;
                };

                // Check to see if any field needs to be updated
                bool AllFieldsNeedUpdated = true;
                // This loop ends with AllFieldsNeedUpdated true only when none of the 16 flags is
                // set.
                for (int j = 0; j < UpdateField.Length; j++)
                {
                    if (UpdateField[j])
                    {
                        AllFieldsNeedUpdated = false;
                        break;
                    }
                }

                // Update never necessary, client side will use sorted list if HasOrder is True
                // I.e. no unit changes, no element changes that using predefined list, not Ctrlr fields
                // Also refer to corresponding code in AOLConfigDCOM app
                if (HasOrder && AllFieldsNeedUpdated)
                {
                    // With no flag set and HasOrder true, this returns empty with rs null, unless
                    // a re-fetched list affects the active sort. That means units for
                    // VarUnitsType, tags for DMCLow, DMCLowActive, DMCHigh, DMCHighActive,
                    // SetPoint, DMCPUpdateFlag, DMCCritical or ObeyStepBoundOnImpl, and models for
                    // MID. Example: only rsModels came back and iOrder is the Name order; the
                    // method returns empty without querying.
                    if ((!bIsUnitsChanged || ((iOrder != AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType")))) &&
                        (!bIsTagsChanged || ((iOrder != AOLSystemHelper.GetOrderIndex("Variables", "DMCLow")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "DMCLowActive")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "DMCHigh")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "DMCHighActive")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "SetPoint")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "DMCPUpdateFlag")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "DMCCritical")) && (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "ObeyStepBoundOnImpl")))) &&
                        (!bIsModelsChanged || iOrder != AOLSystemHelper.GetOrderIndex("Variables", "MID")))
                        goto ErrHandle;
                }

                // Build the list of fields to select
                string UpdateFieldSQLCommandString = "SELECT VarID";
                // The column list starts from VarID; flags 2..15 add their columns using literal
                // indexes that match how the flags were set above.
                if (UpdateField[2])
                    UpdateFieldSQLCommandString += ", Variables.Name, Variables.NameUserEntered";
                if (UpdateField[3])
                    UpdateFieldSQLCommandString += ", PhysicalTypeDisplayName";
                if (UpdateField[4])
                    UpdateFieldSQLCommandString += ", VarUnitsType, VarUnitsTypeUserEntered";
                if (UpdateField[5])
                    UpdateFieldSQLCommandString += ", VariableUnits, VariableUnitsUserEntered";
                if (UpdateField[6])
                    UpdateFieldSQLCommandString += ", DMCLow, DMCLowUserEntered";
                if (UpdateField[7])
                    UpdateFieldSQLCommandString += ", DMCLowActive, DMCLowActiveUserEntered";
                if (UpdateField[8])
                    UpdateFieldSQLCommandString += ", DMCHigh, DMCHighUserEntered";
                if (UpdateField[9])
                    UpdateFieldSQLCommandString += ", DMCHighActive, DMCHighActiveUserEntered";
                if (UpdateField[10])
                    UpdateFieldSQLCommandString += ", SetPoint, SetPointUserEntered";
                if (UpdateField[11])
                    UpdateFieldSQLCommandString += ", DMCPUpdateFlag, DMCPUpdateFlagUserEntered";
                if (UpdateField[12])
                    UpdateFieldSQLCommandString += ", DMCCritical, DMCCriticalUserEntered";
                if (UpdateField[13])
                    UpdateFieldSQLCommandString += ", ObeyStepBoundOnImpl, ObeyStepBoundOnImplUserEntered";
                if (UpdateField[14])
                    UpdateFieldSQLCommandString += ", VariableType";
                // Index 15 is the MID group. It is set directly by a MID change or by a name
                // change through the upper-bound assignment.
                if (UpdateField[15])
                    UpdateFieldSQLCommandString += ", Variables.MID";

                // The ORDER BY tail is chosen by matching iOrder against GetOrderIndex for each
                // Variables column, checked in sequence.
                string SQLCommandString = string.Empty;
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY VarID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY PhysicalTypeDisplayName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
                {
                    // Only variables whose units and units type match a Units row appear in rs
                    // when sorting by unit name.
                    SQLCommandString =
                        " FROM Variables" +
                        " INNER JOIN (Units INNER JOIN UnitsTypes" +
                        " ON Units.TypeID = UnitsTypes.ID)" +
                        " ON Variables.VariableUnits = Units.UID  AND Variables.VarUnitsType = Units.TypeID" +
                        " ORDER BY Units.Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCLow"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY RTOResultsValue";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCLowActive"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY DMCLow";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCHigh"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY DMCHigh";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCHighActive"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY DMCHighActive";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SetPoint"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY SetPoint";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCPUpdateFlag"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY DMCPUpdateFlag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCCritical"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY DMCCritical";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ObeyStepBoundOnImpl"))
                {
                    SQLCommandString =
                        " FROM Variables" +
                        " ORDER BY ObeyStepBoundOnImpl";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                {
                    // Variables with no matching Models row drop out of rs in this order, which is
                    // by model name and then by name.
                    SQLCommandString =
                        " FROM Variables INNER JOIN Models" +
                        " ON Variables.MID = Models.MID" +
                        " ORDER BY ModelName, Name";
                }
                else
                {
                    // An unrecognized iOrder becomes the localized error text. The tables fetched
                    // so far are then released in ErrHandle.
                    sReturn = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto ErrHandle;
                }

                // Example: the Cfg DMCHigh stamp is newer than TimeStamp[8] and iOrder is the
                // VarID order, which gives "SELECT VarID, DMCHigh, DMCHighUserEntered FROM
                // Variables ORDER BY VarID".
                SQLCommandString = UpdateFieldSQLCommandString + SQLCommandString;

                // Captured before the query, so changes written while it runs carry later stamps
                // and are picked up by the next call.
                double dTimeStamp = DateTime.Now.ToOADate();
                // The query shares the lock object with other users of the Cfg connection, so only
                // one thread at a time runs SQL through it here.
                lock (m_cnCfgDBSQLLockObject)
                    sReturn = SQLDBUtils.GetCliRS(GetCfgDBCn(), SQLCommandString, out rs);
                if (sReturn.Length > 0) goto ErrHandle;

                // Each fetched index, including 0 and 1, advances to dTimeStamp. This loop runs
                // only after GetCliRS succeeded.
                for (int k = 0; k < UpdateField.Length; k++)
                {
                    if (UpdateField[k])
                        TimeStamp[k] = dTimeStamp;
                }
            }
            catch (Exception ex)
            {
                // A caught exception is folded into the same error string path instead of
                // propagating to the caller.
                sReturn = ex.Message + "\r\n" + ex.StackTrace;
            }

        // A success, the early nothing-changed return and every error all converge here; only
        // non-empty text triggers cleanup.
        ErrHandle:
            if (sReturn.Length > 0)
            {
                // On error, each non-null table is emptied and set to null, so all out tables come
                // back null alongside the error text.
                if (rsUnits != null) { rsUnits.Clear(); rsUnits.Clear(); rsUnits = null; }
                if (rs != null) { rs.Clear(); rs.Dispose(); rs = null; }
                if (rsTags != null) { rsTags.Clear(); rsTags.Dispose(); rsTags = null; }
                if (rsModels != null) { rsModels.Clear(); rsModels.Dispose(); rsModels = null; }
                // The routine name, from reflection on the current method, is appended after a
                // line break to identify where the error arose.
                sReturn = sReturn + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name +
                    "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            // The caller treats a zero-length result as success; rs may still be null if the early
            // return was taken.
            return sReturn;
        }
    }
}

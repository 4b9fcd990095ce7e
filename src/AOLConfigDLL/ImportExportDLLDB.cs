/*
 * Builds, for three grids of configuration variables, a SELECT over the Variables table that
 * fetches only the column groups changed since the caller last read them. Each method first
 * refreshes the lookup tables its sort orders may rely on (custom units, tags, models) and then
 * compares every slot of the caller's TimeStamp array with the global configuration time stamps
 * from AOLSystemHelper. If nothing changed and the chosen sort does not rely on a lookup table
 * that came back non-null, the query is skipped. Otherwise a column list and an ORDER BY are
 * built, the query runs under the shared configuration-connection lock, and the flagged time
 * stamps are moved forward. Errors come back as a message string with the routine name appended.
 */
using System;
using System.Data;
using System.Net.Sockets;
using System.Reflection;

using AOLServiceDLL;
using AOLUtils;
using AoLLocalization = AOLLocalization.Properties;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        /// <summary>
        /// Returns an empty string on success or an error text otherwise. TimeStamp must hold at
        /// least 15 entries, one per slot of bNeedUpdate; rs stays null with an empty result when
        /// the query is skipped. Slot 0 tracks added variables, slot 1 deleted ones, slots 2 to 14
        /// one column group each, in the order of the SELECT built below.
        /// </summary>
        public static string GetVarGOptOut(string sPw, Boolean HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            string sRet = string.Empty;
            // One flag per TimeStamp slot. A true flag both adds that column group to the SELECT
            // and moves that slot's time stamp forward after a successful query.
            Boolean[] bNeedUpdate = new Boolean[15];

            // Every out table is set before the try block, so the Cleanup code can test it for
            // null even when an early goto or exception leaves later calls unmade.
            rs = null;
            rsModels = null;
            rsTags = null;
            rsUnits = null;

            try
            {
                // The three lookup fetches run in a fixed order, and the first error ends the
                // method. Each one updates its own caller-held time stamp by reference.
                sRet = ConfigDLLAppContent.GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                if (sRet.Length > 0)
                    goto Cleanup;
                // A non-null table here is what later allows a sort on a unit, tag or model column
                // to force a re-read even when no variable column changed.
                Boolean bUnitsDefined = (rsUnits == null) ? false : true;

                sRet = ConfigDLLAppContent.GetTagList(sPw, out rsTags, ref TagTS);
                if (sRet.Length > 0)
                    goto Cleanup;
                Boolean bTagsDefined = (rsTags == null) ? false : true;

                sRet = ConfigDLLAppContent.GetModelList(sPw, out rsModels, ref ModelTS);
                if (sRet.Length > 0)
                    goto Cleanup;
                Boolean bModelsDefined = (rsModels == null) ? false : true;

                // A cached stamp older than the global stamp for that event marks the slot. For
                // example, TimeStamp[4] = 100 against a global VarUnitsType stamp of 120 sets
                // bNeedUpdate[4].
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    bNeedUpdate[0] = true;
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    bNeedUpdate[1] = true;
                // An added variable makes every column group stale, so slots 2 and up are all set
                // and the per-column checks are skipped. Slot 1, deletion, adds no columns but
                // still forces a new query.
                if (bNeedUpdate[0])
                {
                    for (Int32 i = 2; i < bNeedUpdate.Length; i++)
                        bNeedUpdate[i] = true;
                }
                else
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        bNeedUpdate[2] = true;
                        // A name change also sets the last slot, which here is the Variables.MID
                        // group (slot 14).
                        bNeedUpdate[bNeedUpdate.GetUpperBound(0)] = true;
                    }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName")))
                        bNeedUpdate[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType")))
                        bNeedUpdate[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits")))
                        bNeedUpdate[5] = true;
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue")))
                        bNeedUpdate[6] = true;
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsMove")))
                        bNeedUpdate[7] = true;
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag")))
                        bNeedUpdate[8] = true;
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_LookAheadResult")))
                        bNeedUpdate[9] = true;
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_FullCaseOutTag")))
                        bNeedUpdate[10] = true;
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ActiveConstraint")))
                        bNeedUpdate[11] = true;
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ShadowPrice")))
                        bNeedUpdate[12] = true;
                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        bNeedUpdate[13] = true;
                    if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        bNeedUpdate[14] = true;
                }
                // Any single flag is enough to require the query; the loop stops at the first one
                // it finds.
                Boolean bDontNeedToUpdate = true;
                for (Int32 i = 0; i < bNeedUpdate.Length; i++)
                {
                    if (bNeedUpdate[i])
                    {
                        bDontNeedToUpdate = false;
                        break;
                    }
                }
                // When nothing changed, the query is still needed if the grid is sorted on a
                // column whose lookup table just came back. Otherwise control jumps to Cleanup
                // with sRet empty, so the caller gets success with rs left null.
                if (HasOrder && bDontNeedToUpdate)
                {
                    if (!((bUnitsDefined && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))) ||
                        (bTagsDefined && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsMove") ||
                        iOrder == AOLSystemHelper.GetOrderIndex("Variables", "TargetTag") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "FullCaseOutTag") ||
                        iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ActiveConstraint") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ShadowPrice"))) ||
                        (bModelsDefined && iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))))
                        goto Cleanup;
                }

                // VarID is always selected, and each flagged group adds its value column and, for
                // most groups, a matching UserEntered column. With only flag 4 set and the VarID
                // order, the text becomes "SELECT VarID, VarUnitsType, VarUnitsTypeUserEntered
                // FROM Variables ORDER BY VarID".
                string sSql = "SELECT VarID";
                if (bNeedUpdate[2])
                    sSql += ", Variables.Name, Variables.NameUserEntered";
                if (bNeedUpdate[3])
                    sSql += ", PhysicalTypeDisplayName";
                if (bNeedUpdate[4])
                    sSql += ", VarUnitsType, VarUnitsTypeUserEntered";
                if (bNeedUpdate[5])
                    sSql += ", VariableUnits, VariableUnitsUserEntered";
                if (bNeedUpdate[6])
                    sSql += ", RTOResultsValue, RTOResultsValueUserEntered";
                if (bNeedUpdate[7])
                    sSql += ", RTOResultsMove, RTOResultsMoveUserEntered";
                if (bNeedUpdate[8])
                    sSql += ", TargetTag, TargetTagUserEntered";
                if (bNeedUpdate[9])
                    sSql += ", LookAheadResult, LookAheadResultUserEntered";
                if (bNeedUpdate[10])
                    sSql += ", FullCaseOutTag, FullCaseOutTagUserEntered";
                if (bNeedUpdate[11])
                    sSql += ", ActiveConstraint, ActiveConstraintUserEntered";
                if (bNeedUpdate[12])
                    sSql += ", ShadowPrice, ShadowPriceUserEntered";
                if (bNeedUpdate[13])
                    sSql += ", VariableType";
                if (bNeedUpdate[14])
                    sSql += ", Variables.MID";

                // iOrder is matched against the order indexes from AOLSystemHelper.GetOrderIndex.
                // The VarUnitsType order sorts by PhysicalTypeDisplayName, and the VariableUnits
                // and MID orders join other tables. Because those are INNER JOINs, variables with
                // no matching Units/UnitsTypes row or Models row are left out of the result.
                string sTable = String.Empty;
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                    sTable = " FROM Variables ORDER BY VarID";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                    sTable = " FROM Variables ORDER BY Name";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
                    sTable = " FROM Variables ORDER BY PhysicalTypeDisplayName";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
                    sTable = " FROM Variables INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Variables.VariableUnits = Units.UID " +
                        " AND Variables.VarUnitsType = Units.TypeID ORDER BY Units.Name";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue"))
                    sTable = " FROM Variables ORDER BY RTOResultsValue";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsMove"))
                    sTable = " FROM Variables ORDER BY RTOResultsMove";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "TargetTag"))
                    sTable = " FROM Variables ORDER BY TargetTag";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "LookAheadResult"))
                    sTable = " FROM Variables ORDER BY LookAheadResult";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "FullCaseOutTag"))
                    sTable = " FROM Variables ORDER BY FullCaseOutTag";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ActiveConstraint"))
                    sTable = " FROM Variables ORDER BY ActiveConstraint";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ShadowPrice"))
                    sTable = " FROM Variables ORDER BY ShadowPrice";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    sTable = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                else
                {
                    // An iOrder that matches no known index fails with the localized message,
                    // whether or not HasOrder is set.
                    sRet = AoLLocalization.Resources.UnknownSortingOrder;
                    goto Cleanup;
                }
                sSql += sTable;

                // The stamp is taken before the query. A configuration change made while the query
                // runs then carries a later stamp and is picked up on the next call.
                Double LastUpdatedTimeStamp = DateTime.Now.ToOADate();

                // Queries on the shared configuration connection are serialized through
                // m_cnCfgDBSQLLockObject.
                lock (m_cnCfgDBSQLLockObject)
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSql, out rs);
                if (sRet.Length > 0)
                    goto Cleanup;

                // Time stamps move forward only after the query succeeds. Every early goto skips
                // this loop, so the same groups are requested again on the next call.
                for (Int32 i = 0; i < bNeedUpdate.Length; i++)
                {
                    if (bNeedUpdate[i])
                        TimeStamp[i] = LastUpdatedTimeStamp;
                }
            }
            catch (Exception e)
            {
                // An exception becomes an error string with its stack trace, and the same cleanup
                // then runs as for a returned error.
                sRet = e.Message + "\r\n" + e.StackTrace;
            }
        // Reached on success, on a skipped query and on every error. Only a non-empty sRet
        // releases the out tables and sets them to null, so on error the caller never receives
        // partial lookup or variable tables.
        Cleanup:
            if (sRet.Length > 0)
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

                // The routine's declaring type and signature are appended to identify where the
                // error came from.
                sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }
        /// <summary>
        /// Same refresh-and-query flow as GetVarGOptOut, with a different set of implementation
        /// column groups. TimeStamp must hold at least 14 entries; slot 13 is Variables.MID and is
        /// also set by a name change.
        /// </summary>
        public static string GetVarGMisc(string sPw, Boolean HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs,
            ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            string sRet = string.Empty;
            // Fourteen slots: added, deleted, then twelve column groups in the order of the SELECT
            // built below.
            Boolean[] bNeedUpdate = new Boolean[14];

            rs = null;
            rsModels = null;
            rsTags = null;
            rsUnits = null;

            try
            {
                sRet = ConfigDLLAppContent.GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                if (sRet.Length > 0)
                    goto Cleanup;
                Boolean bUnitsDefined = (rsUnits == null) ? false : true;

                sRet = ConfigDLLAppContent.GetTagList(sPw, out rsTags, ref TagTS);
                if (sRet.Length > 0)
                    goto Cleanup;
                Boolean bTagsDefined = (rsTags == null) ? false : true;

                sRet = ConfigDLLAppContent.GetModelList(sPw, out rsModels, ref ModelTS);
                if (sRet.Length > 0)
                    goto Cleanup;
                Boolean bModelsDefined = (rsModels == null) ? false : true;

                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    bNeedUpdate[0] = true;
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    bNeedUpdate[1] = true;
                // An added variable marks all column groups 2 to 13. Deletion, slot 1, forces a
                // query but adds no column.
                if (bNeedUpdate[0])
                {
                    for (Int32 i = 2; i < bNeedUpdate.Length; i++)
                        bNeedUpdate[i] = true;
                }
                else
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        bNeedUpdate[2] = true;
                        bNeedUpdate[bNeedUpdate.GetUpperBound(0)] = true;
                    }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName")))
                        bNeedUpdate[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType")))
                        bNeedUpdate[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits")))
                        bNeedUpdate[5] = true;
                    // Slots 6 to 11 cover the implementation columns; the tag list is what can
                    // force a re-read when the grid is sorted on one of them.
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementTarget")))
                        bNeedUpdate[6] = true;
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementMove")))
                        bNeedUpdate[7] = true;
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementFlag")))
                        bNeedUpdate[8] = true;
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementationPeriod")))
                        bNeedUpdate[9] = true;
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementationDelay")))
                        bNeedUpdate[10] = true;
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SetPointChangeOption")))
                        bNeedUpdate[11] = true;
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        bNeedUpdate[12] = true;
                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        bNeedUpdate[13] = true;
                }
                Boolean bDontNeedToUpdate = true;
                for (Int32 i = 0; i < bNeedUpdate.Length; i++)
                {
                    if (bNeedUpdate[i])
                    {
                        bDontNeedToUpdate = false;
                        break;
                    }
                }
                // With no changed slot, the query runs only if the grid sort depends on a lookup
                // table that came back non-null. Otherwise the method returns success with rs
                // null.
                if (HasOrder && bDontNeedToUpdate)
                {
                    if (!((bUnitsDefined && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))) ||
                        (bTagsDefined && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementTarget") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementMove") ||
                        iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementFlag") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementationPeriod") ||
                        iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementationDelay") || iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SetPointChangeOption"))) ||
                        (bModelsDefined && iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))))
                        goto Cleanup;
                }

                // Column groups are appended in slot order. VariableType (slot 12) and
                // Variables.MID (slot 13) bring no UserEntered column.
                string sSql = "SELECT VarID";
                if (bNeedUpdate[2])
                    sSql += ", Variables.Name, Variables.NameUserEntered";
                if (bNeedUpdate[3])
                    sSql += ", PhysicalTypeDisplayName";
                if (bNeedUpdate[4])
                    sSql += ", VarUnitsType, VarUnitsTypeUserEntered";
                if (bNeedUpdate[5])
                    sSql += ", VariableUnits, VariableUnitsUserEntered";
                if (bNeedUpdate[6])
                    sSql += ", ImplementTarget, ImplementTargetUserEntered";
                if (bNeedUpdate[7])
                    sSql += ", ImplementMove, ImplementMoveUserEntered";
                if (bNeedUpdate[8])
                    sSql += ", ImplementFlag, ImplementFlagUserEntered";
                if (bNeedUpdate[9])
                    sSql += ", ImplementationPeriod, ImplementationPeriodUserEntered";
                if (bNeedUpdate[10])
                    sSql += ", ImplementationDelay, ImplementationDelayUserEntered";
                if (bNeedUpdate[11])
                    sSql += ", SetPointChangeOption, SetPointChangeOptionUserEntered";
                if (bNeedUpdate[12])
                    sSql += ", VariableType";
                if (bNeedUpdate[13])
                    sSql += ", Variables.MID";

                // Sort choice mirrors GetVarGOptOut, with ImplementTarget through
                // SetPointChangeOption in place of the result columns.
                string sTable = String.Empty;
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                    sTable = " FROM Variables ORDER BY VarID";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                    sTable = " FROM Variables ORDER BY Name";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
                    sTable = " FROM Variables ORDER BY PhysicalTypeDisplayName";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
                    sTable = " FROM Variables INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Variables.VariableUnits = Units.UID " +
                        " AND Variables.VarUnitsType = Units.TypeID ORDER BY Units.Name";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementTarget"))
                    sTable = " FROM Variables ORDER BY ImplementTarget";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementMove"))
                    sTable = " FROM Variables ORDER BY ImplementMove";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementFlag"))
                    sTable = " FROM Variables ORDER BY ImplementFlag";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementationPeriod"))
                    sTable = " FROM Variables ORDER BY ImplementationPeriod";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementationDelay"))
                    sTable = " FROM Variables ORDER BY ImplementationDelay";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SetPointChangeOption"))
                    sTable = " FROM Variables ORDER BY SetPointChangeOption";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    sTable = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                else
                {
                    sRet = AoLLocalization.Resources.UnknownSortingOrder;
                    goto Cleanup;
                }
                sSql += sTable;

                // Stamped before the query so that changes made while it runs are fetched again
                // next time.
                Double LastUpdatedTimeStamp = DateTime.Now.ToOADate();

                lock (m_cnCfgDBSQLLockObject)
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSql, out rs);
                if (sRet.Length > 0)
                    goto Cleanup;

                // Skipped on every error path, so stale slots stay stale until a query succeeds.
                for (Int32 i = 0; i < bNeedUpdate.Length; i++)
                {
                    if (bNeedUpdate[i])
                        TimeStamp[i] = LastUpdatedTimeStamp;
                }
            }
            catch (Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }
        // On error, any out table still set is released and nulled, and the routine name is
        // appended.
        Cleanup:
            if (sRet.Length > 0)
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

                sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }
        /// <summary>
        /// Fetches the variable-to-tag link columns, whose names come from
        /// AOLConstants.garrVTLinkFldName entries 1 to 31. bIgnoreTag and bIgnoreModel skip the tag
        /// or model lookup; the skipped table then stays null and cannot trigger a re-read. Units
        /// are not fetched here.
        /// </summary>
        public static string GetVTLinks(string sPw, Boolean HasOrder, Int16 iOrder, ref double[] TimeStamp, out DataTable rs,
            Boolean bIgnoreTag, ref double[] TagTS, out DataTable rsTags, Boolean bIgnoreModel, ref double[] ModelTS, out DataTable rsModels)
        {
            string sRet = string.Empty;
            // The slot count comes from AOLSystemHelper.m_NumberOfKeysForVTLink. Slots 0 to 2 are
            // added, deleted and name, slots 3 to 33 the 31 link fields, and the last two
            // VariableType and MID. The loops read index 33, so the count must exceed 33, and
            // TimeStamp must be at least that long.
            Int32 i = AOLSystemHelper.m_NumberOfKeysForVTLink;
            Int32 j = 0;
            Boolean[] bNeedUpdate = new Boolean[i];
            Boolean bTagsDefined = false, bModelsDefined = false;

            rs = null;
            rsModels = null;
            rsTags = null;

            try
            {
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                if (!bIgnoreTag && rsTags != null)
                {
                    rsTags.Clear();
                    rsTags.Dispose();
                    rsTags = null;
                }
                if (!bIgnoreModel && rsModels != null)
                {
                    rsModels.Clear();
                    rsModels.Dispose();
                    rsModels = null;
                }
                // Tags are fetched before models, and an error from either ends the method before
                // any variable column is checked.
                if (!bIgnoreTag)
                {
                    sRet = ConfigDLLAppContent.GetTagList(sPw, out rsTags, ref TagTS);
                    if (sRet.Length > 0)
                        goto Cleanup;
                    bTagsDefined = (rsTags == null) ? false : true;
                }
                if (!bIgnoreModel)
                {
                    sRet = ConfigDLLAppContent.GetModelList(sPw, out rsModels, ref ModelTS);
                    if (sRet.Length > 0)
                        goto Cleanup;
                    bModelsDefined = (rsModels == null) ? false : true;
                }

                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    bNeedUpdate[0] = true;
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    bNeedUpdate[1] = true;
                // An added variable marks every slot from 2 to the end, link fields included.
                if (bNeedUpdate[0])
                {
                    for (Int32 k = 2; k < bNeedUpdate.Length; k++)
                        bNeedUpdate[k] = true;
                }
                else
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        bNeedUpdate[2] = true;
                        // A name change also marks the last slot, the Variables.MID group.
                        bNeedUpdate[bNeedUpdate.GetUpperBound(0)] = true;
                    }
                    // j runs from 3 to 33 while k runs from 1 to 31, so link field k lives in slot
                    // k + 2. For example, k = 1 is slot 3 and k = 31 is slot 33. Each field's
                    // global stamp is looked up under "Variables_" plus its name.
                    j = 2;
                    for (Int16 k = 1; k <= 31; k++)
                    {
                        j++;
                        if (TimeStamp[j] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_" + AOLConstants.garrVTLinkFldName[k])))
                            bNeedUpdate[j] = true;
                    }
                    // The last two slots are addressed from the end of the array, so they keep
                    // their meaning whatever m_NumberOfKeysForVTLink holds.
                    if (TimeStamp[i - 2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        bNeedUpdate[i - 2] = true;
                    if (TimeStamp[i - 1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        bNeedUpdate[i - 1] = true;
                }
                Boolean bDontNeedToUpdate = true;
                for (Int32 k = 0; k < bNeedUpdate.Length; k++)
                {
                    if (bNeedUpdate[k])
                    {
                        bDontNeedToUpdate = false;
                        break;
                    }
                }
                // Checks whether iOrder names one of the 31 link fields. If so, iVTLinkOrder keeps
                // its position for the ORDER BY below and bNeedToReread becomes false; if not,
                // iVTLinkOrder stays 0.
                Boolean bNeedToReread = true;
                Int16 iVTLinkOrder = 0;
                for (Int16 k = 1; k <= 31; k++)
                {
                    Int16 iTempOrder = AOLSystemHelper.GetOrderIndex("Variables", AOLConstants.garrVTLinkFldName[k]);
                    if (iOrder == iTempOrder)
                    {
                        bNeedToReread = false;
                        iVTLinkOrder = k;
                        break;
                    }
                }
                // The query is skipped only when nothing changed, no tag table came back or the
                // sort is not on a link field, and no model table came back while the sort is on
                // MID. A skipped query returns success with rs null.
                if (HasOrder && bDontNeedToUpdate && (!bTagsDefined || bNeedToReread) &&
                    !(bModelsDefined && iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID")))
                    goto Cleanup;

                // Name is added unqualified here, and each flagged link field adds the field
                // itself and its UserEntered twin.
                String sSql = "SELECT VarID";
                if (bNeedUpdate[2])
                    sSql += ", Name, NameUserEntered";
                // Walks the slots with the same k + 2 mapping used when they were flagged, so each
                // flag matches its own field.
                j = 2;
                for (Int16 k = 1; k <= 31; k++)
                {
                    j++;
                    if (bNeedUpdate[j])
                    {
                        sSql += ", " + AOLConstants.garrVTLinkFldName[k];
                        sSql += ", " + AOLConstants.garrVTLinkFldName[k] + "UserEntered";
                    }
                }
                if (bNeedUpdate[i - 2])
                    sSql += ", VariableType";
                if (bNeedUpdate[i - 1])
                    sSql += ", Variables.MID";

                // VarID, Name and MID are tried before the link fields. Any other iOrder, with
                // iVTLinkOrder still 0, fails as an unknown sort order.
                string sTable = String.Empty;
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                    sTable = " FROM Variables ORDER BY VarID";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                    sTable = " FROM Variables ORDER BY Name";
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    sTable = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                else if (iVTLinkOrder > 0)
                    sTable = " FROM Variables ORDER BY " + AOLConstants.garrVTLinkFldName[iVTLinkOrder];
                else
                {
                    sRet = AoLLocalization.Resources.UnknownSortingOrder;
                    goto Cleanup;
                }
                sSql += sTable;

                // Stamped before the query so that changes made while it runs are fetched again
                // next time.
                Double LastUpdatedTimeStamp = DateTime.Now.ToOADate();

                lock (m_cnCfgDBSQLLockObject)
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSql, out rs);
                if (sRet.Length > 0)
                    goto Cleanup;

                // Only flagged slots move forward, and only after a successful query.
                for (Int32 k = 0; k < bNeedUpdate.Length; k++)
                {
                    if (bNeedUpdate[k])
                        TimeStamp[k] = LastUpdatedTimeStamp;
                }
            }
            catch (Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }
        // On error this method only appends the routine name, unlike the two methods above.
        Cleanup:
            if (sRet.Length > 0)
                sRet = sRet + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sRet;
        }
    }
}

/*
 * Incrementally reads the Variables table of the configuration database for a caller that keeps a
 * per-column array of timestamps. Both methods first load the Models list through GetModelList.
 * They then compare each caller timestamp with the configuration's change timestamp for that
 * column and flag what is stale. They build a SELECT holding VarID plus only the flagged columns,
 * ordered by the requested column or joined to Models. They run it under the shared
 * configuration-connection lock and, only on success, move the flagged timestamps to the time of
 * the read. Errors come back as a non-empty string ending with the routine name, never as
 * exceptions.
 */
using System;
using System.Data;
using AOLUtils;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>This function is identical to {GetVGList} but specific for Variables. It returns timestamps in the third argument.
        /// This function also returns the list of models in the fourth arg.
        /// \param[in] sPw Password to the connection string.
        /// \param[in] bHasOrder Indicates that the third argument is valid.
        /// \param[in] iOrder Index of the field by which the return recordset is ordered.
        /// \param[in] dTimestamp The timestamp for each record in the recordset variable whose name is listed in each element of the public Timestamp array
        /// \param[out] rs The recordset recordset with the list of instruments.
        /// \param[in] dModelTS Timestamps for the model table.
        /// \param[out] rsModels Recordset with the Models.  Use {GetModelTable} for more information about the recordset.
        /// \return Error string.
        /// Use this function instead of {GetVGList}.\version v5.99
        /// Originally introduced in AOLUtils v5.3.
        ///\version v40
        /// Added unused variable class</summary>
        private static string GetVarIOLink(string sPw, bool HasOrder, System.Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double[] ModelTS, out DataTable rsModels)
        {
            // An empty rtn means success; every exit returns it, either directly or through
            // ErrHandler.
            string rtn = "";
            string sSQL = string.Empty, sSQLEnd = string.Empty;
            double dTimeStamp;
            bool MakeRequest, bHasModel;
            // Slot meanings: 0 rows added, 1 rows deleted, 2 Name, 3 SourceTag, 4 AltSourceTag, 5
            // TargetTag, 6 RTOResultsValue, 7 VariableType, 8 MID. Each slot pairs with the same
            // index in TimeStamp, so TimeStamp needs at least 9 entries; a shorter array throws in
            // the comparisons, and the catch below turns that into the returned message.
            bool[] ChangedData = new bool[9];

            // Both out parameters are set first so that every path, including the early return and
            // the gotos, leaves them assigned; rs stays null unless the query runs.
            rs = null;
            rsModels = null;
            try
            {
                // ModelTS is handed to GetModelList by reference. If the Models read fails, no
                // variable work is done and TimeStamp is left as it was.
                rtn = GetModelList(sPw, out rsModels, ref ModelTS);
                if (rtn != "")
                {
                    goto ErrHandler;
                }
                // bHasModel is used only by the early-exit check, where it lets a MID-ordered
                // request still reach the join query.
                bHasModel = (rsModels != null);

                // A slot is flagged only when the caller's stamp is strictly older than the
                // configuration stamp; equal stamps count as current. Example: caller 45000.25
                // against configuration 45000.50 flags the slot.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added"))) { ChangedData[0] = true; }
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted"))) { ChangedData[1] = true; }
                // New rows need every value, so an addition flags slots 2 to 8. A deletion sets
                // only slot 1 and adds no columns, so a delete-only change still runs the query
                // but selects just VarID, ordered as requested.
                if (ChangedData[0])
                {   //Something Added. Return all rows
                    for (int i = 2; i < 9; i++)
                    { //rest of the fields in the RS have changed
                        ChangedData[i] = true;
                    }
                }
                else
                { //Check each field
                    // A name change also flags MID, so the MID column is re-sent whenever names
                    // change, as well as when MID itself changes.
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    { ChangedData[2] = true; ChangedData[8] = true; }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTag")))
                    { ChangedData[3] = true; }
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_AltSourceTag")))
                    { ChangedData[4] = true; }
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag")))
                    { ChangedData[5] = true; }
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue")))
                    { ChangedData[6] = true; }
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                    { ChangedData[7] = true; }
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                    { ChangedData[8] = true; }
                }
                // After the loop, MakeRequest is true only when no slot at all is flagged, that
                // is, when nothing has changed.
                MakeRequest = true;

                // Hpwever if model table changed but var list didn't then there's no need to remake it.
                for (int i = 0; i < 9; i++)
                {
                    if (ChangedData[i])
                    { // we have to go to the model table at least once
                        MakeRequest = false;
                        break;
                    }
                }

                // When nothing changed and HasOrder is set, the method returns "" with rs null and
                // TimeStamp untouched. The one exception is a non-null Models recordset together
                // with MID ordering: the query still runs, selecting only VarID through the Models
                // join. With HasOrder false, the query runs even when nothing changed. The
                // non-short-circuit & gives the same result as && here.
                if (HasOrder & MakeRequest)
                {
                    if (!((bHasModel) & (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))))
                    {
                        return rtn;
                    }
                }

                // VarID is always selected so rows can be matched; each flagged column adds its
                // value plus its UserEntered companion, except VariableType. Example: only
                // SourceTag stale gives "SELECT VarID, SourceTag, SourceTagUserEntered".
                sSQL = "SELECT VarID";
                if (ChangedData[2]) { sSQL += ", Name, NameUserEntered"; }
                if (ChangedData[3]) { sSQL += ", SourceTag, SourceTagUserEntered"; }
                if (ChangedData[4]) { sSQL += ", AltSourceTag, AltSourceTagUserEntered"; }
                if (ChangedData[5]) { sSQL += ", TargetTag, TargetTagUserEntered"; }
                if (ChangedData[6]) { sSQL += ", RTOResultsValue, RTOResultsValueUserEntered"; }
                if (ChangedData[7]) { sSQL += ", VariableType"; }
                if (ChangedData[8])
                {
                    // MID ordering joins Models, which also has an MID column, so the column is
                    // qualified with the table name to avoid an ambiguous reference.
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    { sSQL += ", Variables.MID"; }
                    else
                    { sSQL += ", MID"; }
                }

                // The first branch whose GetOrderIndex value equals iOrder wins; VariableType has
                // no sort branch. MID ordering inner-joins Models and sorts by ModelName then
                // Name, so variables whose MID matches no model row are left out. Any other iOrder
                // returns the localized unknown-order error before a query runs, leaving TimeStamp
                // unchanged.
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                { sSQLEnd = " FROM Variables ORDER BY VarID"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                { sSQLEnd = " FROM Variables ORDER BY Name"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTag"))
                { sSQLEnd = " FROM Variables ORDER BY SourceTag"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "AltSourceTag"))
                { sSQLEnd = " FROM Variables ORDER BY AltSourceTag"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "TargetTag"))
                { sSQLEnd = " FROM Variables ORDER BY TargetTag"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue"))
                { sSQLEnd = " FROM Variables ORDER BY RTOResultsValue"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                { sSQLEnd = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name"; }
                else { rtn = AOLLocalization.Properties.Resources.UnknownSortingOrder; goto ErrHandler; }

                // The column list and the FROM/ORDER clause are built separately because the MID
                // choice at slot 8 depends on the same iOrder test as the FROM clause.
                sSQL = sSQL + sSQLEnd;

                // The stamp is an OLE Automation date, the same double form as TimeStamp, and is
                // taken before the read, so the stored time is never later than the moment the
                // data was fetched.
                dTimeStamp = System.DateTime.Now.ToOADate();

                // Only the read runs under m_cnCfgDBSQLLockObject, which serializes use of the
                // configuration connection among all callers that take the same lock.
                lock (m_cnCfgDBSQLLockObject)
                {
                    rtn = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }
                // A failed read skips the timestamp update, so the next call flags and requests
                // the same columns again.
                if (rtn != "")
                {
                    goto ErrHandler;
                }

                // Finally write the results
                for (int i = 0; i < 9; i++)
                {
                    // Only flagged slots advance, including slots 0 and 1. An addition or deletion
                    // is therefore reported once, while unflagged slots keep their older values
                    // and are compared afresh next time.
                    if (ChangedData[i])
                    {
                        TimeStamp[i] = dTimeStamp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including an index error from a short TimeStamp array, becomes
                // its message plus stack trace and goes through the common suffix step.
                rtn = ex.Message + "\r\n" + ex.StackTrace; goto ErrHandler;
            }

        // Reached by the error gotos and also by falling out of the try after success; an empty
        // rtn passes through unchanged, and a non-empty one gets "\r\nRoutine=" plus the class
        // name and the method signature text from reflection.
        ErrHandler:
            if (rtn.Length > 0) { rtn = rtn + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return rtn;
        }

        /// <summary>This function is identical to {GetVGList} but specific for Variables RAMP. It returns timestamps in the third argument.
        /// This function also returns the list of models in the fourth arg.
        /// \param[in] sPw Password to the connection string.
        /// \param[in] bHasOrder Indicates that the third argument is valid.
        /// \param[in] iOrder Index of the field by which the return recordset is ordered.
        /// \param[in] dTimestamp The timestamp for each record in the recordset variable whose name is listed in each element of the public Timestamp array
        /// \param[out] rs The recordset recordset with the list of instruments.
        /// \param[in] dModelTS Timestamps for the model table.
        /// \param[out] rsModels Recordset with the Models.  Use {GetModelTable} for more information about the recordset.
        /// \return Error string.
        /// Use this function instead of {GetVGList}.\version v5.99
        /// Originally introduced in AOLUtils v5.3.
        ///\version v40
        /// Added unused variable class</summary>
        private static string GetRampCfg(string sPw, bool HasOrder, System.Int16 iOrder, ref double[] TimeStamp, out DataTable rs, ref double[] ModelTS, out DataTable rsModels)
        {
            // As in GetVarIOLink, an empty rtn means success and is what every exit returns.
            string rtn = "";
            string sSQL = string.Empty, sSQLEnd = string.Empty;
            double dTimeStamp;
            bool MakeRequest, bHasModel;
            // Slot meanings: 0 added, 1 deleted, 2 to 23 the selectable columns in the same order
            // as the SELECT clauses below, and 24 MID. TimeStamp therefore needs at least 25
            // entries, or the comparisons throw into the catch.
            bool[] ChangedData = new bool[25];

            // Assigned up front so every exit leaves both out parameters defined; rs stays null
            // when no query runs.
            rs = null;
            rsModels = null;
            try
            {
                // A failure loading Models ends the call with TimeStamp untouched.
                rtn = GetModelList(sPw, out rsModels, ref ModelTS);
                if (rtn != "")
                {
                    goto ErrHandler;
                }
                // Used only to let MID ordering pass the early exit below.
                bHasModel = (rsModels != null);

                // Strictly-older comparison, as in GetVarIOLink: equal stamps count as current.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added"))) { ChangedData[0] = true; }
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted"))) { ChangedData[1] = true; }
                if (ChangedData[0])
                { //Something Added. Return all rows
                    // An addition flags every column slot from 2 through 24, so new rows arrive
                    // complete; a deletion alone flags no column and yields a VarID-only query.
                    for (int i = 2; i < 25; i++)
                    { //rest of the fields in the RS have changed
                        ChangedData[i] = true;
                    }
                }
                else
                { //Check each field
                    // A Name change also flags slot 24, so MID is re-sent with names.
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    { ChangedData[2] = true; ChangedData[24] = true; }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue")))
                    { ChangedData[3] = true; }
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsMove")))
                    { ChangedData[4] = true; }
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SetPoint")))
                    { ChangedData[5] = true; }
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCHigh")))
                    { ChangedData[6] = true; }
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCLow")))
                    { ChangedData[7] = true; }
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_OptDV")))
                    { ChangedData[8] = true; }
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV1")))
                    { ChangedData[9] = true; }
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV2")))
                    { ChangedData[10] = true; }
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlDV3")))
                    { ChangedData[11] = true; }
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementFlag")))
                    { ChangedData[12] = true; }
                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementMove")))
                    { ChangedData[13] = true; }
                    if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementTarget")))
                    { ChangedData[14] = true; }
                    if (TimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_StartPosition")))
                    { ChangedData[15] = true; }
                    if (TimeStamp[16] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlLastRunTime1")))
                    { ChangedData[16] = true; }
                    if (TimeStamp[17] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlLastRunTime2")))
                    { ChangedData[17] = true; }
                    if (TimeStamp[18] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlLastUpdateTime1")))
                    { ChangedData[18] = true; }
                    if (TimeStamp[19] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlLastUpdateTime2")))
                    { ChangedData[19] = true; }
                    if (TimeStamp[20] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCPUpdateFlag")))
                    { ChangedData[20] = true; }
                    if (TimeStamp[21] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementationPeriod")))
                    { ChangedData[21] = true; }
                    if (TimeStamp[22] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementationDelay")))
                    { ChangedData[22] = true; }
                    if (TimeStamp[23] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCCritical")))
                    { ChangedData[23] = true; }
                    if (TimeStamp[24] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                    { ChangedData[24] = true; }
                }
                // MakeRequest stays true only when all 25 slots are clear.
                MakeRequest = true;

                // Hpwever if model table changed but var list didn't then there's no need to remake it.
                for (int i = 0; i < 25; i++)
                {
                    if (ChangedData[i])
                    { // we have to go to the model table at least once
                        MakeRequest = false;
                        break;
                    }
                }

                // The same early exit as GetVarIOLink: with HasOrder set and nothing stale, return
                // "" and null rs unless Models exist and MID ordering is requested.
                if (HasOrder & MakeRequest)
                {
                    if (!((bHasModel) & (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))))
                    {
                        return rtn;
                    }
                }

                // Every flagged column except MID adds its UserEntered companion. Example: only
                // DMCHigh and DMCLow stale gives "SELECT VarID, DMCHigh, DMCHighUserEntered,
                // DMCLow, DMCLowUserEntered".
                sSQL = "SELECT VarID";
                if (ChangedData[2]) { sSQL += ", Name, NameUserEntered"; }
                if (ChangedData[3]) { sSQL += ", RTOResultsValue, RTOResultsValueUserEntered"; }
                if (ChangedData[4]) { sSQL += ", RTOResultsMove, RTOResultsMoveUserEntered"; }
                if (ChangedData[5]) { sSQL += ", SetPoint, SetPointUserEntered"; }
                if (ChangedData[6]) { sSQL += ", DMCHigh, DMCHighUserEntered"; }
                if (ChangedData[7]) { sSQL += ", DMCLow, DMCLowUserEntered"; }
                if (ChangedData[8]) { sSQL += ", OptDV, OptDVUserEntered"; }
                if (ChangedData[9]) { sSQL += ", CtrlDV1, CtrlDV1UserEntered"; }
                if (ChangedData[10]) { sSQL += ", CtrlDV2, CtrlDV2UserEntered"; }
                if (ChangedData[11]) { sSQL += ", CtrlDV3, CtrlDV3UserEntered"; }
                if (ChangedData[12]) { sSQL += ", ImplementFlag, ImplementFlagUserEntered"; }
                if (ChangedData[13]) { sSQL += ", ImplementMove, ImplementMoveUserEntered"; }
                if (ChangedData[14]) { sSQL += ", ImplementTarget, ImplementTargetUserEntered"; }
                if (ChangedData[15]) { sSQL += ", StartPosition, StartPositionUserEntered"; }
                if (ChangedData[16]) { sSQL += ", CtrlLastRunTime1, CtrlLastRunTime1UserEntered"; }
                if (ChangedData[17]) { sSQL += ", CtrlLastRunTime2, CtrlLastRunTime2UserEntered"; }
                if (ChangedData[18]) { sSQL += ", CtrlLastUpdateTime1, CtrlLastUpdateTime1UserEntered"; }
                if (ChangedData[19]) { sSQL += ", CtrlLastUpdateTime2, CtrlLastUpdateTime2UserEntered"; }
                if (ChangedData[20]) { sSQL += ", DMCPUpdateFlag, DMCPUpdateFlagUserEntered"; }
                if (ChangedData[21]) { sSQL += ", ImplementationPeriod, ImplementationPeriodUserEntered"; }
                if (ChangedData[22]) { sSQL += ", ImplementationDelay, ImplementationDelayUserEntered"; }
                if (ChangedData[23]) { sSQL += ", DMCCritical, DMCCriticalUserEntered"; }
                if (ChangedData[24])
                {
                    // Qualified under MID ordering because the joined Models table also has an MID
                    // column.
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    { sSQL += ", Variables.MID"; }
                    else
                    { sSQL += ", MID"; }
                }

                // Every selectable column, plus VarID, has its own sort branch. MID ordering
                // inner-joins Models, sorts by ModelName then Name, and drops variables with no
                // matching model; any unmatched iOrder returns the unknown-order error before
                // querying.
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                { sSQLEnd = " FROM Variables ORDER BY VarID"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                { sSQLEnd = " FROM Variables ORDER BY Name"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue"))
                { sSQLEnd = " FROM Variables ORDER BY RTOResultsValue"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsMove"))
                { sSQLEnd = " FROM Variables ORDER BY RTOResultsMove"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SetPoint"))
                { sSQLEnd = " FROM Variables ORDER BY SetPoint"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCHigh"))
                { sSQLEnd = " FROM Variables ORDER BY DMCHigh"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCLow"))
                { sSQLEnd = " FROM Variables ORDER BY DMCLow"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "OptDV"))
                { sSQLEnd = " FROM Variables ORDER BY OptDV"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV1"))
                { sSQLEnd = " FROM Variables ORDER BY CtrlDV1"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV2"))
                { sSQLEnd = " FROM Variables ORDER BY CtrlDV2"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlDV3"))
                { sSQLEnd = " FROM Variables ORDER BY CtrlDV3"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementFlag"))
                { sSQLEnd = " FROM Variables ORDER BY ImplementFlag"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementMove"))
                { sSQLEnd = " FROM Variables ORDER BY ImplementMove"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementTarget"))
                { sSQLEnd = " FROM Variables ORDER BY ImplementTarget"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "StartPosition"))
                { sSQLEnd = " FROM Variables ORDER BY StartPosition"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlLastRunTime1"))
                { sSQLEnd = " FROM Variables ORDER BY CtrlLastRunTime1"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlLastRunTime2"))
                { sSQLEnd = " FROM Variables ORDER BY CtrlLastRunTime2"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlLastUpdateTime1"))
                { sSQLEnd = " FROM Variables ORDER BY CtrlLastUpdateTime1"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlLastUpdateTime2"))
                { sSQLEnd = " FROM Variables ORDER BY CtrlLastUpdateTime2"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCPUpdateFlag"))
                { sSQLEnd = " FROM Variables ORDER BY DMCPUpdateFlag"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementationPeriod"))
                { sSQLEnd = " FROM Variables ORDER BY ImplementationPeriod"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementationDelay"))
                { sSQLEnd = " FROM Variables ORDER BY ImplementationDelay"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCCritical"))
                { sSQLEnd = " FROM Variables ORDER BY DMCCritical"; }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                { sSQLEnd = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name"; }
                else { rtn = AOLLocalization.Properties.Resources.UnknownSortingOrder; goto ErrHandler; }

                sSQL = sSQL + sSQLEnd;

                // Taken before the read so the stored time never postdates the fetched data.
                dTimeStamp = System.DateTime.Now.ToOADate();

                // Only the read is held under the shared configuration-connection lock.
                lock (m_cnCfgDBSQLLockObject)
                {
                    rtn = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }
                // On failure, no timestamp moves, so the same columns are requested next time.
                if (rtn != "")
                {
                    goto ErrHandler;
                }

                // Finally write the results
                for (int i = 0; i < 25; i++)
                {
                    // Only flagged slots move to the read time; unflagged ones keep their older
                    // value.
                    if (ChangedData[i])
                    {
                        TimeStamp[i] = dTimeStamp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including index errors from a TimeStamp array shorter than 25,
                // become message plus stack trace.
                rtn = ex.Message + "\r\n" + ex.StackTrace; goto ErrHandler;
            }

        // Shared exit for success and failure; only a non-empty rtn gets the routine name suffix
        // before being returned.
        ErrHandler:
            if (rtn.Length > 0) { rtn = rtn + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return rtn;
        }
    }
}

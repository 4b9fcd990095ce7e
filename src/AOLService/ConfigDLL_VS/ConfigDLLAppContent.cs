/*
 * Lets callers refresh their copies of the Variables, Tags, Forms and Setup tables by re-reading
 * only the columns whose server-side change timestamps are newer than the ones the caller holds,
 * and runs batches of edit commands against the configuration database. Each reader compares the
 * caller's per-field timestamp array with the server's and builds a SELECT from the key plus each
 * changed column and its UserEntered partner. It then appends a FROM and an ORDER BY chosen from
 * the sort index and runs the query under the shared m_cnCfgDBSQLLockObject lock. After a
 * successful read the caller's timestamps for the changed fields are set to the time taken just
 * before the query, so the caller must pass the same arrays back on the next call. Every method
 * reports through its returned string: empty means success, and anything else is a message with
 * the routine name appended, with any DataTable produced disposed and nulled.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using AOLLocalization;
using AOLUtils;
using System.Linq;
using System.Runtime;
using System.Data;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Refreshes the tag and model lists through GetTagList and GetModelList, then the
        /// Variables rows. TimeStamp needs nine entries, one per slot of bChanged. Returns empty
        /// and leaves rs null when HasOrder is set, nothing in Variables changed, and the sort
        /// column is not affected by a tag or model refresh.
        /// </summary>
        public static string GetTVMapSum(string sPw, bool HasOrder, short iOrder, ref double[] TimeStamp, out DataTable rs, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            string sRet = string.Empty;
            // Slots 0 and 1 track added and deleted variables; slots 2 to 8 each track one column
            // and match TimeStamp's indexes.
            bool[] bChanged = new bool[9];
            rs = null;
            rsModels = null;
            rsTags = null;

            try
            {
                // Any error from the tag list read ends the call: its message gets this routine's
                // name appended at sure, and any tables already produced are disposed.
                sRet = GetTagList(sPw, out rsTags, ref TagTS);
                if (sRet.Length > 0) { goto sure; }
                bool bTagChanged;
                // A non-null rsTags is taken to mean the tag list came back with new data; this
                // feeds the early-return test below.
                if (rsTags == null) { bTagChanged = false; } else { bTagChanged = true; }
                sRet = GetModelList(sPw, out rsModels, ref ModelTS);
                if (sRet.Length > 0) { goto sure; }
                bool bModelChanged;
                if (rsModels == null) { bModelChanged = false; } else { bModelChanged = true; }


                // Values are OLE Automation dates, so a smaller caller value means the server
                // changed that field after the caller last read it; e.g. TimeStamp[0] = 100.25
                // against a server value of 100.5 marks an addition.
                if (TimeStamp[0] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added"))) { bChanged[0] = true; }
                if (TimeStamp[1] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted"))) { bChanged[1] = true; }

                if (bChanged[0])
                {
                    // An addition means the caller has no row for the new variable at all, so
                    // every column is re-read and every slot's timestamp advances.
                    for (int i = 2; i < bChanged.Length; i++) { bChanged[i] = true; }
                }
                else
                {
                    // A name change also sets the last slot, the MID slot, so MID is fetched
                    // together with the name.
                    if (TimeStamp[2] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name"))) { bChanged[2] = true; bChanged[bChanged.GetUpperBound(0)] = true; }
                    if (TimeStamp[3] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTag"))) { bChanged[3] = true; }
                    if (TimeStamp[4] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag"))) { bChanged[4] = true; }
                    if (TimeStamp[5] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue"))) { bChanged[5] = true; }
                    if (TimeStamp[6] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variables_FullCaseOutTag"))) { bChanged[6] = true; }
                    if (TimeStamp[7] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType"))) { bChanged[7] = true; }
                    if (TimeStamp[8] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID"))) { bChanged[8] = true; }
                }
                // bAllUnchanged is true only when none of the nine slots is set; a deletion alone
                // clears it and forces a query that returns just VarID.
                bool bAllUnchanged = true;
                for (int i = 0; i < bChanged.Length; i++) { if (bChanged[i]) { bAllUnchanged = false; break; } }
                // With HasOrder false the query always runs, so the caller gets at least the VarID
                // column in the requested order even when nothing changed.
                if (HasOrder && bAllUnchanged)
                {
                    // Even with no variable changes, a new tag list forces a re-read when sorting
                    // by SourceTag, TargetTag, RTOResultsValue or FullCaseOutTag, and a new model
                    // list forces one when sorting by MID. Only when neither applies does it
                    // return early with rs null.
                    if (!bTagChanged || ((iOrder != AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "SourceTag")) && (iOrder != AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "TargetTag")) && (iOrder != AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue")) && (iOrder != AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "FullCaseOutTag"))))
                    {
                        if (!bModelChanged || iOrder != AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                        {
                            goto sure;
                        }
                    }
                }
                string sSQL;
                // Each changed column is paired with its UserEntered column. Example: if only
                // TargetTag changed and iOrder is the Name index, the query is SELECT VarID,
                // TargetTag, TargetTagUserEntered FROM Variables ORDER BY Name.
                sSQL = "SELECT VarID";
                if (bChanged[2]) { sSQL = sSQL + ", Name" + ", NameUserEntered"; }
                if (bChanged[3]) { sSQL = sSQL + ", SourceTag" + ", SourceTagUserEntered"; }
                if (bChanged[4]) { sSQL = sSQL + ", TargetTag" + ", TargetTagUserEntered"; }
                if (bChanged[5]) { sSQL = sSQL + ", RTOResultsValue" + ", RTOResultsValueUserEntered"; }
                if (bChanged[6]) { sSQL = sSQL + ", FullCaseOutTag" + ", FullCaseOutTagUserEntered"; }
                if (bChanged[7]) { sSQL = sSQL + ", VariableType"; }
                if (bChanged[8])
                {
                    // Sorting by MID joins Models, which also has an MID column, so the column is
                    // qualified to avoid an ambiguous reference.
                    if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        sSQL = sSQL + ", Variables.MID";
                    }
                    else
                    {
                        sSQL = sSQL + ", MID";
                    }
                }

                string sOrder = string.Empty;
                if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "VarID"))//index-VARID
                {
                    sOrder = " FROM Variables ORDER BY VarID";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "Name"))//index-NAME
                {
                    sOrder = " FROM Variables ORDER BY Name";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "SourceTag"))//index-SOURCETAG
                {
                    sOrder = " FROM Variables ORDER BY SourceTag";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "TargetTag"))//index-TARGETTAG
                {
                    sOrder = " FROM Variables ORDER BY TargetTag";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue"))//index-RTORESULTVALUE
                {
                    sOrder = " FROM Variables ORDER BY RTOResultsValue";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "FullCaseOutTag"))//index-FULLCASEOUTTAG
                {
                    sOrder = " FROM Variables ORDER BY FullCaseOutTag";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Variables", "MID"))//index-MODELID
                {
                    // Rows are ordered by the model's name, then by variable name within a model;
                    // only this order reads from Models.
                    sOrder = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                }
                else
                {
                    // An unrecognised sort index returns the localized message and disposes any
                    // tag and model tables already read.
                    sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto sure;
                }

                sSQL = sSQL + sOrder;

                double dLastUpdateTime;
                // Captured before the query so that a change made while it runs stays newer than
                // the stored timestamp and is picked up on the next call.
                dLastUpdateTime = DateTime.Now.ToOADate();
                // The configuration connection is shared, so every query and command in this class
                // takes the same lock.
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }
                if (sRet.Length > 0) { goto sure; }

                // Only changed slots advance and unchanged ones keep the caller's value; a failed
                // query jumps past this loop, so nothing advances.
                for (int i = 0; i < bChanged.Length; i++)
                {
                    if (bChanged[i]) { TimeStamp[i] = dLastUpdateTime; }
                }
            }
            catch (Exception e)
            {
                // Exceptions become the returned text rather than propagating, with the stack
                // trace kept for diagnosis.
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        sure:
            if (sRet.Length > 0)
            {
                // On any failure all output tables are cleared, disposed and nulled, so a caller
                // receiving an error never gets a partial table.
                if (rs != null) { rs.Clear(); rs.Dispose(); rs = null; }
                if (rsTags != null) { rsTags.Clear(); rsTags.Dispose(); rsTags = null; }
                if (rsModels != null) { rsModels.Clear(); rsModels.Dispose(); rsModels = null; }
                // Appends the declaring class name and the method signature so the message
                // identifies where it arose.
                sRet = sRet + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Runs each command in arrCmd in order against the configuration database, then records
        /// the change through UpdateTimeStamps(arrIndex). An empty arrCmd only updates the
        /// timestamps.
        /// </summary>
        public static string ExecuteCmdsWithTS(string sPw, ref string[] arrCmd, ref short[] arrIndex)
        {
            string sRet = string.Empty;
            List<double> arrLastUpdateTime = new List<double>();

            try
            {
                // The password must match the server's exactly; on a mismatch no command runs.
                if (m_PwOnServer != sPw)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto finish;
                }

                for (int i = 0; i < arrCmd.Length; i++)
                {
                    // The lock is taken once per command, so other users of the connection may run
                    // between two commands of the same batch.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sRet = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), arrCmd[i]);
                    }
                    if (sRet.Length > 0)
                    {
                        // Timestamps are still updated when a command fails, because earlier
                        // commands in the batch may already have changed the database. The result
                        // of this call is discarded, so the command's error is what gets returned.
                        UpdateTimeStamps(arrIndex);
                        goto finish;
                    }
                }
                // On success, any error from updating the timestamps becomes the result.
                sRet = UpdateTimeStamps(arrIndex);
            }
            catch (Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }

        finish:
            if (sRet.Length > 0)
            {
                sRet = sRet + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Same incremental scheme as GetTVMapSum, applied to the Tags table with thirteen slots,
        /// so TimeStamp needs thirteen entries. No tag or model side lists are read, so the early
        /// return depends only on HasOrder and the slots.
        /// </summary>
        public static string GetTTLinks(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
        {
            string sRet = string.Empty;
            bool[] bChanged = new bool[13];
            rsTags = null;


            try
            {
                if (m_PwOnServer != sPw)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto finish;
                }

                // Slots 0 and 1 are additions and deletions; an addition sets slots 2 to 12 so
                // every column is re-read.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added"))) { bChanged[0] = true; }
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted"))) { bChanged[1] = true; }

                if (bChanged[0])
                {
                    for (int i = 2; i < bChanged.Length; i++) { bChanged[i] = true; }
                }
                else
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName"))) { bChanged[2] = true; }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_InitTag"))) { bChanged[3] = true; }
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSOutputTag"))) { bChanged[4] = true; }
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_AverageTag"))) { bChanged[5] = true; }
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_Formula"))) { bChanged[6] = true; }
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_OutPutToIMD"))) { bChanged[7] = true; }
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_CIMIODevice"))) { bChanged[8] = true; }
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_ParameterName"))) { bChanged[9] = true; }
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSTimeSpan"))) { bChanged[10] = true; }
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_AveragePeriod"))) { bChanged[11] = true; }
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType"))) { bChanged[12] = true; }
                }
                bool bAllUnchanged = true;
                for (int i = 0; i < bChanged.Length; i++) { if (bChanged[i]) { bAllUnchanged = false; break; } }
                // Returns empty with rsTags null when the caller already holds an ordered list and
                // nothing changed.
                if (HasOrder && bAllUnchanged) { goto sure; }

                string sSQL;
                // Example: if only Formula changed and the list is sorted by TagName, the query is
                // SELECT TID, Formula, FormulaUserEntered FROM Tags ORDER BY TagName.
                sSQL = "SELECT TID";
                if (bChanged[2]) { sSQL = sSQL + ", TagName" + ", TagNameUserEntered"; }
                if (bChanged[3]) { sSQL = sSQL + ", InitTag" + ", InitTagUserEntered"; }
                if (bChanged[4]) { sSQL = sSQL + ", SSOutputTag" + ", SSOutputTagUserEntered"; }
                if (bChanged[5]) { sSQL = sSQL + ", AverageTag" + ", AverageTagUserEntered"; }
                if (bChanged[6]) { sSQL = sSQL + ", Formula" + ", FormulaUserEntered"; }
                if (bChanged[7]) { sSQL = sSQL + ", OutPutToIMD" + ", OutPutToIMDUserEntered"; }
                if (bChanged[8]) { sSQL = sSQL + ", CIMIODevice" + ", CIMIODeviceUserEntered"; }
                if (bChanged[9]) { sSQL = sSQL + ", ParameterName" + ", ParameterNameUserEntered"; }
                if (bChanged[10]) { sSQL = sSQL + ", SSTimeSpan" + ", SSTimeSpanUserEntered"; }
                if (bChanged[11]) { sSQL = sSQL + ", AveragePeriod" + ", AveragePeriodUserEntered"; }
                if (bChanged[12]) { sSQL = sSQL + ", TagType" + ", TagTypeUserEntered"; }

                string sOrder = string.Empty;
                if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "TID"))//index-TAGID
                {
                    sOrder = " FROM Tags ORDER BY TID";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "TagName"))//index-NAME
                {
                    sOrder = " FROM Tags ORDER BY TagName";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "InitTag"))//index-INITTAG
                {
                    sOrder = " FROM Tags ORDER BY InitTag";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "SSOutputTag"))//index-SSOUTPUTTAG
                {
                    sOrder = " FROM Tags ORDER BY SSOutputTag";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "AverageTag"))//index-AVERAGETAG
                {
                    sOrder = " FROM Tags ORDER BY AverageTag";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "Formula"))//index-FORMULA
                {
                    sOrder = " FROM Tags ORDER BY Formula";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "OutPutToIMD"))//index-OUTPUTTOIMD
                {
                    sOrder = " FROM Tags ORDER BY OutPutToIMD";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "CIMIODevice"))//index-CIMIODEVICE
                {
                    sOrder = " FROM Tags ORDER BY CIMIODevice";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "ParameterName"))//index-PARAMETERNAME
                {
                    sOrder = " FROM Tags ORDER BY ParameterName";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "SSTimeSpan"))//index-SSTIMESPAN
                {
                    sOrder = " FROM Tags ORDER BY SSTimeSpan";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "AveragePeriod"))//index-AVERAGEPERIOD
                {
                    sOrder = " FROM Tags ORDER BY AveragePeriod";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "TagType"))//index-TYPE
                {
                    sOrder = " FROM Tags ORDER BY TagType";
                }
                else
                {
                    sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto finish;
                }
                sSQL = sSQL + sOrder;
                double dLastUpdateTime;
                // Taken before the query so that edits made while it runs stay newer than the
                // stored timestamp.
                dLastUpdateTime = DateTime.Now.ToOADate();
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRet = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rsTags);
                }
                if (sRet.Length > 0) { goto finish; }
                for (int i = 0; i < bChanged.Length; i++)
                {
                    if (bChanged[i]) { TimeStamp[i] = dLastUpdateTime; }
                }
            }
            catch (Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }
        // Both labels mark the same cleanup, reached on early return, unknown order, query failure
        // or exception; only on error is rsTags disposed.
        sure:
        finish:
            if (sRet.Length > 0)
            {
                if (rsTags != null) { rsTags.Clear(); rsTags.Dispose(); rsTags = null; }
                sRet = sRet + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Forms version of the same scheme with four slots: added, deleted, FormName and
        /// Description.
        /// </summary>
        public static string GetFormList(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsForms)
        {
            string sRet = string.Empty;
            bool[] bChanged = new bool[4];
            rsForms = null;

            try
            {
                if (m_PwOnServer != sPw)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto finish;
                }

                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Form_Added"))) { bChanged[0] = true; }
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Form_Deleted"))) { bChanged[1] = true; }
                if (bChanged[0])
                {
                    for (int i = 2; i < bChanged.Length; i++) { bChanged[i] = true; }
                }
                else
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Forms_FormName"))) { bChanged[2] = true; }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Forms_Description"))) { bChanged[3] = true; }
                }
                bool bAllUnchanged = true;
                for (int i = 0; i < bChanged.Length; i++) { if (bChanged[i]) { bAllUnchanged = false; break; } }
                // Nothing changed and the caller already holds an order: returns empty with
                // rsForms null.
                if (HasOrder && bAllUnchanged) { goto sure; }

                string sSQL;
                // With only a deletion the query is SELECT FID FROM Forms plus the order, which
                // gives the caller the remaining IDs.
                sSQL = "SELECT FID";
                if (bChanged[2])
                {
                    sSQL = sSQL + ", FormName";
                    sSQL = sSQL + ", FormNameUserEntered";
                }
                if (bChanged[3])
                {
                    sSQL = sSQL + ", Description";
                    sSQL = sSQL + ", DescriptionUserEntered";
                }
                string sOrder = string.Empty;
                if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Forms", "FID"))//index-FID
                {
                    sOrder = " FROM Forms ORDER BY FID";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Forms", "FormName"))//index-NAME
                {
                    sOrder = " FROM Forms ORDER BY FormName";
                }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Forms", "Description"))//index-DESCRIPTION
                {
                    sOrder = " FROM Forms ORDER BY Description";
                }
                else
                {
                    // An unrecognised sort index returns the localized message without running any
                    // query.
                    sRet = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto finish;
                }
                sSQL = sSQL + sOrder;
                double dLastUpdateTime;
                dLastUpdateTime = DateTime.Now.ToOADate();
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRet = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rsForms);
                }
                if (sRet.Length > 0) { goto finish; }
                for (int i = 0; i < bChanged.Length; i++)
                {
                    if (bChanged[i]) { TimeStamp[i] = dLastUpdateTime; }
                }
            }
            catch (Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }
        sure:
        finish:
            if (sRet.Length > 0)
            {
                if (rsForms != null) { rsForms.Clear(); rsForms.Dispose(); rsForms = null; }
                sRet = sRet + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Reads the changed columns of the Setup table. arrChanged and arrTimeStamp must each hold
        /// at least 70 entries, one per Setup field position.
        /// </summary>
        public static string GetSetup(string sPw, ref bool[] arrChanged, ref double[] arrTimeStamp, out DataTable rs)
        {
            string sRet = "";
            string strFieldname = string.Empty;
            AOLTableInfo aoltbinfo;
            List<string> sPLCnfieldName = null;
            rs = null;

            try
            {
                if (m_PwOnServer != sPw)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto L1;
                }

                if (rs != null) { rs.Clear(); rs.Dispose(); rs = null; }


                for (Int16 i = 0; i < 70; i++)
                {
                    // m_arrSetupCfgTimeStampIndex maps field position i to its server timestamp
                    // slot. Entries are only set true here and never cleared, so any left true by
                    // the caller are re-read as well.
                    if (arrTimeStamp[i] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.m_arrSetupCfgTimeStampIndex[i])) { arrChanged[i] = true; }
                }
                // boolChangedAll stays true only when no field is flagged; in that case the method
                // returns empty with rs null, and there is no HasOrder option to force a read.
                bool boolChangedAll = true;
                for (int i = 0; i < 70; i++)
                {
                    if (arrChanged[i]) { boolChangedAll = false; break; }
                }
                if (boolChangedAll) { goto L1; }


                sPLCnfieldName = new List<string>();
                // A missing SETUP entry throws, and the catch reports it.
                aoltbinfo = AOLUtils.AOLSystemHelper.dicAOLTableInfo["SETUP"];
                for (Int16 i = 0; i < 70; i++)
                {
                    if (arrChanged[i])
                    {
                        // Field position i is turned into its column name; a lookup failure aborts
                        // the read with that message.
                        sRet = aoltbinfo.GetFieldName(i, out strFieldname);
                        if (sRet.Length > 0) { goto L1; }
                        sPLCnfieldName.Add(strFieldname);
                    }
                }

                string sSQL;
                sSQL = "SELECT ";
                // At least one field is flagged when this runs, so index 0 exists. Example:
                // flagged names X and Y give SELECT X, XUserEntered, Y, YUserEntered FROM Setup,
                // with no ORDER BY.
                sSQL = sSQL + sPLCnfieldName[0] + ", " + sPLCnfieldName[0] + "UserEntered";
                for (Int32 i = 1; i < sPLCnfieldName.Count; i++)
                {
                    sSQL = sSQL + ", " + sPLCnfieldName[i];
                    sSQL = sSQL + ", " + sPLCnfieldName[i] + "UserEntered";
                }
                sSQL += " FROM Setup";

                double dLastUpdateTime;
                dLastUpdateTime = DateTime.Now.ToOADate();
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }
                if (sRet.Length > 0) { goto L1; }

                // Only the flagged positions advance, to the time taken before the query.
                for (Int16 i = 0; i < 70; i++)
                {
                    if (arrChanged[i]) { arrTimeStamp[i] = dLastUpdateTime; }
                }
            } //Try
            catch (Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }
    L1:
            if (sRet.Length > 0)
            {
                if (rs != null) { rs.Clear(); rs.Dispose(); rs = null; }
                sRet = sRet + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

        /// <summary>
        /// Variant of GetSetup in which the caller chooses the fields: arrFieldName[i] is a Setup
        /// column and arrIndex[i] is its server timestamp slot. arrIndex, arrChanged and
        /// arrTimeStamp must be at least as long as arrFieldName.
        /// </summary>
        public static string GetSetupForPlantData(string sPw, string[] arrFieldName, Int16[] arrIndex, ref bool[] arrChanged, ref double[] arrTimeStamp, out DataTable rs)
        {
            string sRet = "";
            string strFieldname = string.Empty;
            int counter;
            AOLTableInfo aoltbinfo;
            List<string> sPLCnfieldName = null;
            rs = null;

            try
            {
                if (m_PwOnServer != sPw)
                {
                    sRet = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto L1;
                }

                if (rs != null) { rs.Clear(); rs.Dispose(); rs = null; }

                counter = arrFieldName.Length;
                for (int i = 0; i < counter; i++)
                {
                    // Unlike GetSetup, each flag is overwritten, so stale true values from the
                    // caller are cleared.
                    arrChanged[i] = arrTimeStamp[i] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(arrIndex[i]);
                }
                bool boolChangedAll = true;
                for (int i = 0; i < counter; i++)
                {
                    if (arrChanged[i]) { boolChangedAll = false; break; }
                }
                // When no field has changed, the method returns empty with rs null.
                if (boolChangedAll) { goto L1; }


                sPLCnfieldName = new List<string>();
                aoltbinfo = AOLUtils.AOLSystemHelper.dicAOLTableInfo["SETUP"];
                for (int i = 0; i < counter; i++)
                {
                    if (arrChanged[i])
                    {
                        // Names go into the SQL text exactly as given, each followed by its
                        // UserEntered column.
                        sPLCnfieldName.Add(arrFieldName[i]);
                        sPLCnfieldName.Add(arrFieldName[i] + "UserEntered");
                    }
                }

                string sSQL;
                // Example: arrFieldName {X, Y} with only Y changed gives SELECT Y, YUserEntered
                // FROM Setup.
                sSQL = "SELECT " + string.Join(", ", sPLCnfieldName);
                sSQL += " FROM Setup";

                double dLastUpdateTime;
                dLastUpdateTime = DateTime.Now.ToOADate();
                lock (m_cnCfgDBSQLLockObject)
                {
                    sRet = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }
                if (sRet.Length > 0) { goto L1; }

                // Only the changed positions advance, and only after a successful query.
                for (int i = 0; i < counter; i++)
                {
                    if (arrChanged[i]) { arrTimeStamp[i] = dLastUpdateTime; }
                }
            } //Try
            catch (Exception e)
            {
                sRet = e.Message + "\r\n" + e.StackTrace;
            }
    L1:
            if (sRet.Length > 0)
            {
                // On error the partial table is disposed and the routine name is appended,
                // matching the other readers.
                if (rs != null) { rs.Clear(); rs.Dispose(); rs = null; }
                sRet = sRet + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sRet;
        }

    }
}

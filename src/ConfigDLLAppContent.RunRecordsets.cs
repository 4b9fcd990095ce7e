/*
 * Four static methods load one configuration table each (DCRUNS, MODELRUNINPUTS, SNAPSHOTS,
 * Variables) into a DataTable. Each fetches only the columns whose configuration time stamps are
 * newer than the ones the caller cached. The caller passes its per-field stamps by ref, and each
 * method compares them against AOLSystemHelper's configuration stamps. It then builds a SELECT
 * from the changed columns plus an ORDER BY chosen by iOrder, and runs it under
 * m_cnCfgDBSQLLockObject. If the query succeeds, the current OLE Automation date goes into every
 * stamp that was behind. Errors are returned as strings instead of thrown: an empty string means
 * success. GetInSimulatorVarDef first refreshes units, tags and models through three helper calls
 * and then queries Variables.
 */
using AOLUtils;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using AOLLocalization.Properties;
using System.Text;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// arrTimeStamp must hold at least 11 entries: 0 to 8 are the per-field stamps, 9 the add
        /// event and 10 the delete event, and mbChanged uses the same indexes. Returns an empty
        /// string with rs still null when nothing is stale and bHasOrder is true. Example: only
        /// arrTimeStamp[2] is older than the DCRUNS_STARTTIME stamp, and iOrder matches Name. The
        /// query is then "SELECT DCRUNID, StartTime FROM DCRUNS ORDER BY Name", and only
        /// arrTimeStamp[2] is advanced.
        /// </summary>
        public static string GetDCRuns(string sPw, bool bHasOrder, ref double[] arrTimeStamp, short iOrder, out DataTable rs)
        {
            string sRtn = string.Empty;

            // One flag per slot of arrTimeStamp; each true flag adds its column to the SELECT and
            // has its stamp refreshed after a successful query.
            bool[] mbChanged = new bool[11];
            // Stays true only when no flag at all is set; it is cleared by the scan below.
            bool mbHasOrder = true;

            // The out parameter is set up front so the early return below is legal and the cleanup
            // block can test it for null.
            rs = null;

            try
            {
                // Check for add/delete events first
                if (arrTimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUN_ADDED")))
                {
                    // An added run makes the caller's cached rows incomplete, so the branch below
                    // re-requests every field column.
                    mbChanged[9] = true;
                }

                if (arrTimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUN_DELETED")))
                {
                    // A deletion marks only slot 10, which adds no column. If no field stamp is
                    // stale, the query returns just DCRUNID so the caller can see which rows still
                    // exist.
                    mbChanged[10] = true;
                }

                string sSQLCmd, sSQLCmdOrder;

                if (mbChanged[9]) // DCRun added ==> A new insert to the table
                {
                    // Slots 0 to 8 are forced, and the per-field stamp checks are skipped, because
                    // the new row needs all its values whatever each field's stamp says.
                    for (int i = 0; i < 9; i++)
                    {
                        mbChanged[i] = true;
                    }
                }
                else
                {
                    // No add event, so each field is checked against its own configuration stamp
                    // and only stale fields get their columns re-read.
                    if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_NAME")))
                    {
                        mbChanged[0] = true;
                    }

                    if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_DESCRIPTION")))
                    {
                        mbChanged[1] = true;
                    }

                    if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_STARTTIME")))
                    {
                        mbChanged[2] = true;
                    }

                    if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_ENDTIME")))
                    {
                        mbChanged[3] = true;
                    }

                    if (arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_DURATION")))
                    {
                        mbChanged[4] = true;
                    }

                    if (arrTimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_PERCENTATSTEADYSTATE")))
                    {
                        mbChanged[5] = true;
                    }

                    if (arrTimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_PERCENTGOOD")))
                    {
                        mbChanged[6] = true;
                    }

                    if (arrTimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_STATUS")))
                    {
                        mbChanged[7] = true;
                    }

                    if (arrTimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("DCRUNS_DCRUNID")))
                    {
                        // Slot 8 adds no column of its own because DCRUNID is always selected; its
                        // flag still forces a query and gets its stamp refreshed.
                        mbChanged[8] = true;
                    }
                }

                // Determine whether any field changed
                for (int i = 0; i < 11; i++)
                {
                    // Slots 9 and 10 are included in the scan, so an add or delete event alone is
                    // enough to force a query.
                    if (mbChanged[i])
                    {
                        mbHasOrder = false;
                        break;
                    }
                }

                // The early return needs both conditions. When bHasOrder is false, the query runs
                // even with nothing stale, selecting only DCRUNID in the requested order.
                if (bHasOrder && mbHasOrder)
                {
                    return sRtn;
                }

                // Build the query
                sSQLCmd = "SELECT DCRUNID";

                // Columns are appended in a fixed order. Name and Description each bring their
                // UserEntered companion column.
                if (mbChanged[0])
                {
                    sSQLCmd = sSQLCmd + @", Name, NameUserEntered";
                }

                if (mbChanged[1])
                {
                    sSQLCmd = sSQLCmd + @", Description, DescriptionUserEntered";
                }

                if (mbChanged[2])
                {
                    sSQLCmd = sSQLCmd + @", StartTime";
                }

                if (mbChanged[3])
                {
                    sSQLCmd = sSQLCmd + @", EndTime";
                }

                if (mbChanged[4])
                {
                    sSQLCmd = sSQLCmd + @", Duration";
                }

                if (mbChanged[5])
                {
                    sSQLCmd = sSQLCmd + @", PercentAtSteadyState";
                }

                if (mbChanged[6])
                {
                    sSQLCmd = sSQLCmd + @", PercentGood";
                }

                if (mbChanged[7])
                {
                    sSQLCmd = sSQLCmd + @", Status";
                }

                sSQLCmdOrder = string.Empty;
                // iOrder is compared with the order index registered for each column, and the
                // first match picks the ORDER BY. With no match, an error is set and no query
                // runs.
                if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "DCRunID"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY DCRUNID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "Name"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "Description"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY Description";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "StartTime"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY StartTime";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "EndTime"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY EndTime";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "Duration"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY Duration";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "PercentAtSteadyState"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY PercentAtSteadyState";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "PercentGood"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY PercentGood";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("DCRUNS", "Status"))
                {
                    sSQLCmdOrder = @" FROM DCRUNS ORDER BY Status";
                }
                else
                {
                    // With this error set, rs stays null and no stamp is touched, so the next call
                    // sees the same stale fields again.
                    sRtn = Resources.UnknownSortingOrder;
                }

                if (sRtn.Length == 0)
                {
                    sSQLCmd = sSQLCmd + sSQLCmdOrder;

                    // The time is taken before the query runs. A configuration change stamped
                    // while the query is running is still newer than the stored stamp, so it is
                    // re-read on the next call.
                    double dNow = DateTime.Now.ToOADate();
                    // The lock serialises use of the shared configuration connection from
                    // GetCfgDBCn with other callers that take the same lock object.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        // A non-empty return string is treated as failure, both by the stamp
                        // update below and by the cleanup block.
                        sRtn = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQLCmd, out rs);
                    }

                    if (sRtn.Length == 0)
                    {
                        // Stamps advance only for flagged slots and only after a successful query.
                        // This includes slots 9 and 10, so an add or delete event is consumed once
                        // it has been read.
                        for (int i = 0; i < 11; i++)
                        {
                            if (mbChanged[i])
                            {
                                arrTimeStamp[i] = dNow;
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                // Exceptions, including an arrTimeStamp that is too short, are turned into the
                // returned message and stack trace instead of propagating.
                sRtn = excep.Message + "\r\n" + excep.StackTrace;
            }

            // Cleanup instantiated objects
            if (sRtn.Length > 0)
            {
                // Any table built before the failure is cleared, disposed and nulled, so an error
                // return never comes with data.
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }

                // Appends "Routine=" plus the declaring class name and the method signature, so
                // the caller can tell which loader failed.
                sRtn = sRtn + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sRtn;
        }

        /// <summary>
        /// arrTimeStamp needs at least 4 entries: 0 is Name, 1 is ID, 2 is the add event and 3 is
        /// the delete event. ID is always selected, so only a stale Name adds a column. For
        /// example, a lone delete event with iOrder matching ID gives "SELECT ID FROM
        /// MODELRUNINPUTS ORDER BY ID" and advances only arrTimeStamp[3].
        /// </summary>
        public static string GetModelRunInputs(string sPw, bool bHasOrder, ref double[] arrTimeStamp, short iOrder, out DataTable rs)
        {
            string sRtn = string.Empty;

            bool[] mbChanged = new bool[4];
            bool mbHasOrder = true;

            rs = null;

            try
            {
                // First check if add or delete event has happened
                if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("MODELRUNINPUT_ADDED")))
                {
                    // An insertion forces both field slots in the branch below, skipping their
                    // individual checks.
                    mbChanged[2] = true;
                }

                if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("MODELRUNINPUT_DELETED")))
                {
                    mbChanged[3] = true;
                }

                string sSQLCmd, sSQLCmdOrder;

                if (mbChanged[2]) // ID changed ==> A new insert to the table
                {
                    // Only slots 0 and 1 are forced; slot 3, the delete event, keeps whatever the
                    // check above set.
                    for (int i = 0; i < 2; i++)
                    {
                        mbChanged[i] = true;
                    }
                }
                else
                {
                    if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("MODELRUNINPUTS_NAME")))
                    {
                        mbChanged[0] = true;
                    }

                    if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("MODELRUNINPUTS_ID")))
                    {
                        mbChanged[1] = true;
                    }
                }

                // Determine whether any field changed
                for (int i = 0; i < 4; i++)
                {
                    if (mbChanged[i])
                    {
                        mbHasOrder = false;
                        break;
                    }
                }

                // With nothing stale and the caller already holding this order, the method returns
                // an empty string and rs stays null.
                if (bHasOrder && mbHasOrder)
                {
                    return sRtn;
                }

                // Build the query
                sSQLCmd = "SELECT ID";

                // Name is the only optional column here; slot 1 never adds a column because ID is
                // already in the SELECT.
                if (mbChanged[0])
                {
                    sSQLCmd = sSQLCmd + @", Name";
                }

                sSQLCmdOrder = string.Empty;
                // Only ID and Name are valid sort columns for this table; any other iOrder returns
                // the UnknownSortingOrder message without querying.
                if (iOrder == AOLSystemHelper.GetOrderIndex("MODELRUNINPUTS", "ID"))
                {
                    sSQLCmdOrder = @" FROM MODELRUNINPUTS ORDER BY ID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("MODELRUNINPUTS", "Name"))
                {
                    sSQLCmdOrder = @" FROM MODELRUNINPUTS ORDER BY Name";
                }
                else
                {
                    sRtn = Resources.UnknownSortingOrder;
                }

                if (sRtn.Length == 0)
                {
                    sSQLCmd = sSQLCmd + sSQLCmdOrder;

                    // Taken before the query, so changes stamped during the query stay newer than
                    // the stored stamp.
                    var dNow = DateTime.Now.ToOADate();
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        // The same shared lock and connection as the other loaders; an empty
                        // return means the table was filled.
                        sRtn = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQLCmd, out rs);
                    }

                    if (sRtn.Length == 0)
                    {
                        // Advances the stamps of every flagged slot, add and delete events
                        // included, only after the query succeeded.
                        for (int i = 0; i < 4; i++)
                        {
                            if (mbChanged[i])
                            {
                                arrTimeStamp[i] = dNow;
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                // A thrown exception becomes the returned text, so the caller has to check the
                // string rather than catch.
                sRtn = excep.Message + "\r\n" + excep.StackTrace;
            }

            // Cleanup instantiated objects
            if (sRtn.Length > 0)
            {
                // A partly built table is disposed and nulled on any error, so the caller never
                // gets data along with an error message.
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }

                sRtn = sRtn + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sRtn;
        }

        /// <summary>
        /// arrTimeStamp needs at least 10 entries: 0 to 7 are fields, 8 is the add event and 9 the
        /// delete event. SnapshotID is always selected, so slot 7 adds no column but still forces a
        /// query. For example, a stale TimeStamp stamp with iOrder matching Name gives "SELECT
        /// SnapshotID, TimeStamp FROM SNAPSHOTS ORDER BY Name".
        /// </summary>
        public static string GetSnapshots(string sPw, bool bHasOrder, ref double[] arrTimeStamp, short iOrder, out DataTable rs)
        {
            string sRtn = string.Empty;

            bool[] mbChanged = new bool[10];
            bool mbHasOrder = true;

            rs = null;

            try
            {
                // First check if add or delete events happened
                if (arrTimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOT_ADDED")))
                {
                    // An added snapshot forces all field slots 0 to 7 below, because the new row
                    // needs every value.
                    mbChanged[8] = true;
                }

                if (arrTimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOT_DELETED")))
                {
                    // A deletion alone adds no column; with no stale field it still forces a query
                    // that returns just SnapshotID for each remaining row.
                    mbChanged[9] = true;
                }

                string sSQLCmd, sSQLCmdOrder;

                if (mbChanged[8]) // Snapshot added ==> A new insert to the table
                {
                    // Slots 0 to 7 are set and the per-field checks are skipped; slot 9 keeps its
                    // own result.
                    for (int i = 0; i < 8; i++)
                    {
                        mbChanged[i] = true;
                    }
                }
                else
                {
                    if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_NAME")))
                    {
                        mbChanged[0] = true;
                    }

                    if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_MID")))
                    {
                        mbChanged[1] = true;
                    }

                    if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_VARIABLETYPE")))
                    {
                        mbChanged[2] = true;
                    }

                    if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_DESCRIPTION")))
                    {
                        mbChanged[3] = true;
                    }

                    if (arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_TIMESTAMP")))
                    {
                        mbChanged[4] = true;
                    }

                    if (arrTimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_SNAPSHOTTYPE")))
                    {
                        mbChanged[5] = true;
                    }

                    if (arrTimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_RESULTSETID")))
                    {
                        mbChanged[6] = true;
                    }

                    if (arrTimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("SNAPSHOTS_SNAPSHOTID")))
                    {
                        mbChanged[7] = true;
                    }
                }

                // Determine whether any field changed
                for (int i = 0; i < 10; i++)
                {
                    if (mbChanged[i])
                    {
                        mbHasOrder = false;
                        break;
                    }
                }

                // Returns early only when nothing is stale and the caller already has this sort
                // order; otherwise the query is rebuilt.
                if (bHasOrder && mbHasOrder)
                {
                    return sRtn;
                }

                // Build the query
                sSQLCmd = "SELECT SnapshotID";

                if (mbChanged[0])
                {
                    // Name and Description each bring their UserEntered column; the other fields
                    // add a single column.
                    sSQLCmd = sSQLCmd + @", Name, NameUserEntered";
                }

                if (mbChanged[1])
                {
                    sSQLCmd = sSQLCmd + @", MID";
                }

                if (mbChanged[2])
                {
                    sSQLCmd = sSQLCmd + @", VariableType";
                }

                if (mbChanged[3])
                {
                    sSQLCmd = sSQLCmd + @", Description, DescriptionUserEntered";
                }

                if (mbChanged[4])
                {
                    sSQLCmd = sSQLCmd + @", TimeStamp";
                }

                if (mbChanged[5])
                {
                    sSQLCmd = sSQLCmd + @", SnapshotType";
                }

                if (mbChanged[6])
                {
                    sSQLCmd = sSQLCmd + @", ResultSetID";
                }

                sSQLCmdOrder = string.Empty;
                // Each candidate order index is looked up by table and column name, and the first
                // match decides the ORDER BY clause.
                if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "SNAPSHOTID"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY SNAPSHOTID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "Name"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "MID"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY MID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "VariableType"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY VariableType";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "Description"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY Description";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "TimeStamp"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY TimeStamp";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "SnapshotType"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY SnapshotType";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("SNAPSHOTS", "ResultSetID"))
                {
                    sSQLCmdOrder = @" FROM SNAPSHOTS ORDER BY [ResultSetID]";
                }
                else
                {
                    // No query runs for an unmatched order, so rs stays null and the stamps stay
                    // unchanged.
                    sRtn = Resources.UnknownSortingOrder;
                }

                if (sRtn.Length == 0)
                {
                    sSQLCmd = sSQLCmd + sSQLCmdOrder;

                    // Recorded before the query so that later configuration changes compare as
                    // newer on the next call.
                    var dNow = DateTime.Now.ToOADate();
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sRtn = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQLCmd, out rs);
                    }

                    if (sRtn.Length == 0)
                    {
                        // Each flagged slot gets the same time, including the add and delete slots
                        // 8 and 9.
                        for (int i = 0; i < 10; i++)
                        {
                            if (mbChanged[i])
                            {
                                arrTimeStamp[i] = dNow;
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                // Exceptions are reported through the return value, together with the stack trace.
                sRtn = excep.Message + "\r\n" + excep.StackTrace;
            }

            // Cleanup instantiated objects
            if (sRtn.Length > 0)
            {
                // Clears and disposes any partial result so an error return always leaves rs null.
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }

                sRtn = sRtn + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sRtn;
        }

        /// <summary>
        /// TimeStamp slot 0 is the add event and slot 1 the delete event; slots 2 to 16 are fields,
        /// so at least 17 entries are read. Units, tags and models are loaded first with their own
        /// stamp arguments, and each helper runs only if the previous one returned an empty string.
        /// rs holds the Variables query result. On any error all four out tables come back null.
        /// </summary>
        public static string GetInSimulatorVarDef(string sPw, bool HasOrder, short iOrder, ref double[] TimeStamp, out DataTable rs, ref double UnitsTimeStamp, out DataTable rsUnits, ref double[] TagTS, out DataTable rsTags, ref double[] ModelTS, out DataTable rsModels)
        {
            string sRtn = string.Empty;

            // Sized from TimeStamp so that the add branch flags every slot from 2 to the end.
            // Field indexes up to 16 are read, so a shorter array throws and ends up in the catch
            // below.
            bool[] mbChanged = new bool[TimeStamp.Count()];
            rsUnits = null;
            rs = null;
            rsTags = null;
            rsModels = null;

            try
            {
                // Pull necessary ADO recordsets first
                sRtn = GetCustomUnits(sPw, out rsUnits, ref UnitsTimeStamp);
                // A non-null units table is used further down to force a Variables requery when
                // the sort depends on units, even if no Variables stamp is stale.
                bool bHasCustomUnits = rsUnits != null;

                if (sRtn.Length == 0)
                {
                    sRtn = GetTagList(sPw, out rsTags, ref TagTS);
                }
                // Worked out even when GetTagList was skipped after an earlier error; rsTags is
                // then still null, so the flag is false.
                bool bHasTags = rsTags != null;

                if (sRtn.Length == 0)
                {
                    sRtn = GetModelList(sPw, out rsModels, ref ModelTS);
                }
                bool bHasModels = rsModels != null;

                if (sRtn.Length == 0)
                {
                    // First check if add or delete events happened
                    if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    {
                        // Slot 0 is the add event here, unlike the other loaders, where the add
                        // and delete slots come after the field slots.
                        mbChanged[0] = true;
                    }

                    if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    {
                        mbChanged[1] = true;
                    }

                    if (mbChanged[0]) // Variable added ==> A new insert to the table
                    {
                        // Every field slot from 2 upward is forced, so the new variable's row is
                        // read in full; slot 1 keeps its own delete check result.
                        for (int i = 2; i < mbChanged.Length; i++)
                        {
                            mbChanged[i] = true;
                        }
                    }
                    else
                    {
                        if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                        {
                            mbChanged[2] = true;
                            // Slot 16 selects Variables.MID or MID depending on the sort chosen
                            // further down.
                            mbChanged[16] = true; // Get the MID as well for sorting by model
                        }

                        if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Description")))
                        {
                            mbChanged[3] = true;
                        }

                        if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarUnitsType")))
                        {
                            mbChanged[4] = true;
                            mbChanged[5] = true; // Get variable units name as well
                            mbChanged[6] = true; // Get variable physical display name
                        }

                        if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableUnits")))
                        {
                            mbChanged[5] = true;
                        }

                        if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PhysicalTypeDisplayName")))
                        {
                            mbChanged[6] = true;
                        }

                        if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTag")))
                        {
                            mbChanged[7] = true;
                        }

                        if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTagType")))
                        {
                            mbChanged[8] = true;
                        }

                        if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Critical")))
                        {
                            mbChanged[9] = true;
                        }

                        if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_UnitsTypeInModel")))
                        {
                            mbChanged[10] = true;
                        }

                        if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_UnitsInModel")))
                        {
                            mbChanged[11] = true;
                        }

                        if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SpecType")))
                        {
                            mbChanged[12] = true;
                        }

                        if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag")))
                        {
                            mbChanged[13] = true;
                        }

                        if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue")))
                        {
                            mbChanged[14] = true;
                        }

                        if (TimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        {
                            mbChanged[15] = true;
                        }

                        if (TimeStamp[16] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        {
                            mbChanged[16] = true; // Model name change
                        }
                    }

                    // This local flag is true only when no slot is flagged; it is separate from
                    // the HasOrder parameter the caller passes.
                    bool bHasOrder = true;
                    for (int i = 0; i < mbChanged.Length; i++)
                    {
                        if (mbChanged[i])
                        {
                            bHasOrder = false;
                            break;
                        }
                    }

                    // Even when nothing is stale, the early return is skipped if the sort column
                    // depends on data a helper returned. For example, iOrder matches SourceTag and
                    // rsTags is non-null, so the query runs and selects only VarID.
                    if (HasOrder && bHasOrder)
                    {
                        if ((bHasCustomUnits && ((iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType")) || (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType")))) ||
                            (bHasTags && ((iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTag")) || (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTagType")))) ||
                            (bHasModels && (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))))
                        {
                            // Even though the sort order did not change, units, tags, or models could be added or
                            // deleted and hence require a new query 
                        }
                        else
                        {
                            // No Variables columns are stale and the sort does not depend on
                            // refreshed units, tags or models, so rs stays null with an empty
                            // result.
                            return sRtn;
                        }
                    }

                    // Build the query
                    StringBuilder sSQLCmd = new StringBuilder("SELECT VarID");

                    // Name is always qualified with the Variables table, so it stays unambiguous
                    // when the MID sort joins Models.
                    if (mbChanged[2])
                    {
                        sSQLCmd.Append(@", Variables.Name, Variables.NameUserEntered");
                    }

                    if (mbChanged[3])
                    {
                        if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                        {
                            // There is a duplicate field call Description from the Models Table
                            //      and the call to the function 'SaveCfgListView_Callback' tries to
                            //      remove the fields prefixed by the Table names which in this case are
                            //      the 'Variable.Description' and the 'Model.Description'.
                            //      Hence Variables.Description is causing the probelm and need to distingusih from the Model.Description
                            sSQLCmd.Append(@", Variables.Description, Variables.DescriptionUserEntered");
                        }
                        else
                        {
                            // Unqualified when no join is involved; the MID branch above needs the
                            // table prefix.
                            sSQLCmd.Append(@", Description, DescriptionUserEntered");
                        }
                    }

                    if (mbChanged[4])
                    {
                        // Unit and tag columns bring their UserEntered companions, matching the
                        // pattern for Name and Description.
                        sSQLCmd.Append(@", VarUnitsType, VarUnitsTypeUserEntered");
                    }

                    if (mbChanged[5])
                    {
                        sSQLCmd.Append(@", VariableUnits, VariableUnitsUserEntered");
                    }

                    if (mbChanged[6])
                    {
                        sSQLCmd.Append(@", PhysicalTypeDisplayName");
                    }

                    if (mbChanged[7])
                    {
                        sSQLCmd.Append(@", SourceTag, SourceTagUserEntered");
                    }

                    if (mbChanged[8])
                    {
                        sSQLCmd.Append(@", SourceTagType, SourceTagTypeUserEntered");
                    }

                    if (mbChanged[9])
                    {
                        sSQLCmd.Append(@", Critical, CriticalUserEntered");
                    }

                    if (mbChanged[10])
                    {
                        sSQLCmd.Append(@", UnitsTypeInModel");
                    }

                    if (mbChanged[11])
                    {
                        sSQLCmd.Append(@", UnitsInModel");
                    }

                    if (mbChanged[12])
                    {
                        sSQLCmd.Append(@", SpecType");
                    }

                    if (mbChanged[13])
                    {
                        sSQLCmd.Append(@", TargetTag, TargetTagUserEntered");
                    }

                    if (mbChanged[14])
                    {
                        sSQLCmd.Append(@", RTOResultsValue, RTOResultsValueUserEntered");
                    }

                    if (mbChanged[15])
                    {
                        sSQLCmd.Append(@", VariableType");
                    }

                    if (mbChanged[16])
                    {
                        // Both Variables and Models have an MID column in the joined query, so the
                        // column is qualified for the MID sort.
                        if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                        {
                            sSQLCmd.Append(@", Variables.MID");
                        }
                        else
                        {
                            sSQLCmd.Append(@", MID");
                        }
                    }

                    var sSQLCmdOrder = string.Empty;
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY VarID";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY Name";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Description"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY Description";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarUnitsType"))
                    {
                        // Sorting by units type orders on PhysicalTypeDisplayName rather than on
                        // the VarUnitsType column itself.
                        sSQLCmdOrder = @" FROM Variables ORDER BY PhysicalTypeDisplayName";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableUnits"))
                    {
                        // The VariableUnits sort joins Units, matched on both UID and TypeID, and
                        // UnitsTypes, then orders by the unit name. Because these are inner joins,
                        // a variable with no matching unit row does not appear in the result.
                        sSQLCmdOrder = @" FROM Variables INNER JOIN (Units INNER JOIN UnitsTypes ON Units.TypeID = UnitsTypes.ID) ON Variables.VariableUnits = Units.UID " +
                            " AND Variables.VarUnitsType = Units.TypeID ORDER BY Units.Name";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTag"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY SourceTag";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTagType"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY SourceTagType";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Critical"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY Critical";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "UnitsTypeInModel"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY UnitsTypeInModel";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "UnitsInModel"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY UnitsInModel";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SpecType"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY SpecType";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "TargetTag"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY TargetTag";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY RTOResultsValue";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VariableType"))
                    {
                        sSQLCmdOrder = " FROM Variables ORDER BY VariableType";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        // The MID sort joins Models and orders by model name, then variable name.
                        // As an inner join, it returns only variables whose MID exists in Models.
                        sSQLCmdOrder = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                    }
                    else
                    {
                        // Unlike the other loaders, this message includes the rejected iOrder
                        // value.
                        sRtn = string.Format(Resources.UnknownSortingOrderIOrder, iOrder.ToString());
                    }

                    if (sRtn.Length == 0)
                    {
                        sSQLCmd.Append(sSQLCmdOrder);

                        // Captured before the query so that changes stamped while it runs are
                        // re-read next time.
                        var dNow = DateTime.Now.ToOADate();
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            // The same shared connection and lock as the other loaders; the
                            // StringBuilder is turned into the final SQL text here.
                            sRtn = SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQLCmd.ToString(), out rs);
                        }

                        // If the above pull is successful, update the time stamps
                        if (sRtn.Length == 0)
                        {
                            // Every flagged slot advances, including add and delete slots 0 and 1,
                            // so those events are not reported again.
                            for (int i = 0; i < mbChanged.Length; i++)
                            {
                                if (mbChanged[i])
                                {
                                    TimeStamp[i] = dNow;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                // Any exception, including one from the helper calls or from a short TimeStamp
                // array, becomes the returned text.
                sRtn = excep.Message + "\r\n" + excep.StackTrace;
            }

            // Cleanup instantiated objects
            if (sRtn.Length > 0)
            {
                // On any error, all four out tables are dropped, including those filled by the
                // helper calls, so the caller gets either a complete set or none.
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

                // The routine suffix names this method, even when the first error came from one of
                // the helper calls.
                sRtn = sRtn + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sRtn;
        }
    }
}

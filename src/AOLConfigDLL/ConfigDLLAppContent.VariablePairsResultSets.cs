/*
 * Static helpers that read and maintain configuration-database tables for image cleanup, variable
 * pairing, result sets and run sequences, each returning an empty string on success or an error
 * text otherwise. Every database call goes through SQLDBUtils on the connection from GetCfgDBCn
 * while holding m_cnCfgDBSQLLockObject, so calls from different threads on that shared connection
 * run one at a time. Failures, whether reported by SQLDBUtils or thrown, reach a common exit that
 * appends a Routine= line naming the class and method signature. GetResultSets and GetRunSequences
 * take a caller-held array of OLE Automation timestamps and compare each slot to a server
 * configuration timestamp. They select only the columns that changed since the caller last fetched
 * them, then advance the caller's stamps after a successful read.
 */
using AOLUtils;
using System.Data;
using System;
using System.Reflection;
using static AOLUtils.Debug;
using System.Linq;
using LocalizationProperties = AOLLocalization.Properties;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        #region USED
        /// <summary>
        /// Removes ImageDisplay rows whose Picture is null in two phases. First it negates the
        /// ImageID of each such row and commits the edited table, then it deletes every row with a
        /// negative ImageID and confirms the resulting row count. It returns an empty string on
        /// success, including when the table is empty or has no null pictures.
        /// </summary>
        public static string DeleteEmptyImage()
        {
            string returnStr = "";
            bool haveEmpty = false;
            string cmd = null;
            DataTable rs = null;
            string sCmd = null;
            int oldImageID = 0;
            // count starts as the total row count and drops by one per empty picture, so it ends
            // as the number of rows expected to remain after the delete; for example, 5 rows with
            // 2 null pictures gives 3.
            int count = 0;

            try
            {
                haveEmpty = false;
                cmd = "SELECT ImageID, Picture FROM ImageDisplay ORDER BY ImageID";
                lock (m_cnCfgDBSQLLockObject)
                {
                    // GetCliRS fills rs from the select; a non-empty return skips all further work
                    // and becomes the method's error text.
                    returnStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), cmd, out rs);
                }
                if (string.IsNullOrEmpty(returnStr))
                {
                    count = rs.Rows.Count;
                    if (count > 0)
                    {
                        foreach (DataRow rsRow in rs.Rows)
                        {
                            // Both DBNull, which is how a null column value appears in a
                            // DataTable, and a plain null are treated as an empty picture.
                            if (Convert.IsDBNull(rsRow["Picture"]) || (rsRow["Picture"] == null))
                            {
                                haveEmpty = true;
                                count--;
                                oldImageID = Convert.ToInt32(rsRow["ImageID"]);
                                // Negating the ID marks the row for the later delete; for example,
                                // ImageID 7 becomes -7. This relies on kept rows having IDs above
                                // zero, since only values below zero are deleted and an ID of 0
                                // stays 0 when negated.
                                rsRow["ImageID"] = 0 - oldImageID;
                            }
                        }
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            // The same select text is passed back with the edited table so the
                            // negated IDs reach the database before the delete runs. The commit
                            // happens even when no row was marked.
                            returnStr = SQLDBUtils.CommitCliRS(GetCfgDBCn(), cmd, ref rs);
                        }
                        if (string.IsNullOrEmpty(returnStr))
                        {
                            // Releasing the table here means the cleanup after the catch finds rs
                            // null on this path and does nothing.
                            rs.Clear();
                            rs.Dispose();
                            rs = null;
                            if (haveEmpty)
                            {
                                cmd = "DELETE FROM ImageDisplay WHERE ImageID < 0";
                                sCmd = "SELECT COUNT(*) As MyCount FROM ImageDisplay";
                                lock (m_cnCfgDBSQLLockObject)
                                {
                                    // ChangeAndConfirm receives the delete, a row-count query and
                                    // the expected remaining count computed above, and its return
                                    // becomes the method's result.
                                    returnStr = SQLDBUtils.ChangeAndConfirm(GetCfgDBCn(), cmd, sCmd, count);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions become the returned text instead of propagating, which keeps the
                // string-result convention every method here follows.
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }
            // This runs on every path that leaves rs allocated, including exceptions and the
            // branches that skip the commit.
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }
            if (returnStr.Length > 0)
            {
                // Appends the reflected class name and the method signature, giving text such as
                // "Routine=ConfigDLLAppContent.System.String DeleteEmptyImage()".
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }
            return returnStr;
        }

        /// <summary>
        /// Extracts a delimiter from schema text, taking the third non-empty line when lines are
        /// split on CRLF only. It returns, through sDelimiter, the trimmed text between that line's
        /// first "(" and the next ")"; for example, a third line reading Format=Delimited( ; )
        /// yields ";". sDelimiter is cleared first, so every failure leaves it empty.
        /// </summary>
        public static string DelimiterFromSchemaIni(string sSchemaIni, ref string sDelimiter)
        {
            string returnStr = "";
            string sLine = null;
            int iPos = 0;

            try
            {
                sDelimiter = "";
                string[] tstTemp = new string[] { "\r\n" };
                // Empty entries are dropped before indexing, so blank lines do not shift which
                // line is read. Text with fewer than three non-empty lines throws
                // IndexOutOfRangeException, and a null input throws NullReferenceException; the
                // catch returns either as the error text.
                sLine = sSchemaIni.Split(tstTemp, StringSplitOptions.RemoveEmptyEntries)[2];

                iPos = sLine.IndexOf("(");
                if (iPos < 0)
                {
                    returnStr = LocalizationProperties.Resources.FailedToRetrieveDelimiterFromSchema;
                    goto LeaveFunction;
                }
                // Only the text after the "(" is kept, so the ")" search starts there and a ")"
                // earlier on the line is ignored.
                sLine = sLine.Substring(iPos + 1);
                iPos = sLine.IndexOf(")");
                if (iPos < 0)
                {
                    returnStr = LocalizationProperties.Resources.FailedToRetrieveDelimiterFromSchema;
                    goto LeaveFunction;
                }
                sLine = sLine.Substring(0, iPos);
                sLine = sLine.Trim();
                // Parentheses holding only spaces trim to empty and count as a failure rather than
                // yielding a blank delimiter.
                if (string.IsNullOrEmpty(sLine))
                {
                    returnStr = LocalizationProperties.Resources.FailedToRetrieveDelimiterFromSchema;
                    goto LeaveFunction;
                }

                sDelimiter = sLine;
            }
            catch (Exception ex)
            {
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }

        // This label is reached both by goto from the validation failures and by normal
        // fall-through, so every failure gets the Routine suffix.
        LeaveFunction:
            if (returnStr.Length > 0)
            {
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }
            return returnStr;
        }

        /// <summary>
        /// Reads the ManipulatedPair and ControlledPair integers of the single Variables row
        /// selected by VarID. Both outputs are zeroed before the query, so an unknown VarID returns
        /// success with 0 and 0.
        /// </summary>
        public static string GetCtrlPair(int iVID, ref int iManipulatedPair, ref int iControlledPair)
        {
            string returnStr = "";
            string cmd = null;
            DataTable rs = null;
            try
            {
                iManipulatedPair = 0;
                iControlledPair = 0;
                // VarID is inserted as decimal text; for example, 42 gives "... WHERE VarID = 42".
                cmd = "SELECT ManipulatedPair, ControlledPair FROM Variables WHERE VarID = " + Convert.ToString(iVID);
                lock (m_cnCfgDBSQLLockObject)
                {
                    returnStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), cmd, out rs);
                }
                if (!string.IsNullOrEmpty(returnStr))
                {
                    goto LeaveFunction;
                }
                else if (rs.Rows.Count > 0)
                {
                    // Only the first row is read. A DBNull in either column makes Convert.ToInt32
                    // throw InvalidCastException, which the catch turns into the error text. By
                    // then iManipulatedPair may already hold its value, so callers should ignore
                    // both outputs whenever the return is non-empty.
                    iManipulatedPair = Convert.ToInt32(rs.Rows[0]["ManipulatedPair"]);
                    iControlledPair = Convert.ToInt32(rs.Rows[0]["ControlledPair"]);
                }
            }
            catch (Exception ex)
            {
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }
        // rs is disposed on every path, including success, because the values were already copied
        // into the ref parameters.
        LeaveFunction:
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }
            if (returnStr != "")
            {
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }

            return returnStr;
        }

        /// <summary>
        /// Reads ParameterPair, PairedTo, SecMeas and AlternateTo of the Variables row with the
        /// given VarID, the same way GetCtrlPair reads its two columns. Each output is zeroed
        /// first, so a missing row yields four zeros and an empty return.
        /// </summary>
        public static string GetParamPair(int iVID, ref int iParameterPair, ref int iPairedTo, ref int iSecMeas, ref int iAlternateTo)
        {
            string returnStr = "";
            string cmd = null;
            DataTable rs = null;
            try
            {
                iParameterPair = 0;
                iPairedTo = 0;
                iSecMeas = 0;
                iAlternateTo = 0;
                cmd = "SELECT ParameterPair, PairedTo, SecMeas, AlternateTo FROM Variables WHERE VarID = " 
                    + Convert.ToString(iVID);
                lock (m_cnCfgDBSQLLockObject)
                {
                    returnStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), cmd, out rs);
                }
                if (!string.IsNullOrEmpty(returnStr))
                {
                    goto LeaveFunction;
                }
                else if (rs.Rows.Count > 0)
                {
                    // Columns are converted in this order, so a DBNull in a later column throws
                    // after the earlier outputs are already assigned. When the return is
                    // non-empty, all four values should be treated as unreliable.
                    iParameterPair = Convert.ToInt32(rs.Rows[0]["ParameterPair"]);
                    iPairedTo = Convert.ToInt32(rs.Rows[0]["PairedTo"]);
                    iSecMeas = Convert.ToInt32(rs.Rows[0]["SecMeas"]);
                    iAlternateTo = Convert.ToInt32(rs.Rows[0]["AlternateTo"]);
                }
            }
            catch (Exception ex)
            {
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }
        LeaveFunction:
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }
            if (returnStr.Length > 0)
            {
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }
            return returnStr;
        }

        /// <summary>
        /// Calls SQLDBUtils.UpdateVVPair on the configuration connection only when sPw equals
        /// m_PwOnServer under C# string equality, which is ordinal and case-sensitive. On a
        /// mismatch it returns the localized invalid-password text with the Routine suffix and
        /// makes no database call.
        /// </summary>
        public static string UpdateVVPair(string sPw)
        {
            string returnStr = "";
            DataTable rs = null;

            try
            {
                if (sPw != m_PwOnServer)
                {
                    returnStr = LocalizationProperties.Resources.InvalidPassword;
                    goto LeaveFunction;
                }
                lock (m_cnCfgDBSQLLockObject)
                {
                    // The utility's result is returned unchanged, except that the exit appends the
                    // Routine suffix when the result is non-empty.
                    returnStr = SQLDBUtils.UpdateVVPair(GetCfgDBCn());
                }
            }
            catch (Exception ex)
            {
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }
        LeaveFunction:
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }
            if (returnStr.Length > 0)
            {
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }
            return returnStr;
        }

        /// <summary>
        /// Password-gated like UpdateVVPair; on a match it calls SQLDBUtils.VVPairCC, which fills
        /// sReport. sReport is set to empty before anything else, so on a wrong password it comes
        /// back as an empty string.
        /// </summary>
        public static string VVPairCC(string sPw, out string sReport)
        {
            string returnStr = "";
            sReport = "";

            try
            {
                if (sPw != m_PwOnServer)
                {
                    returnStr = LocalizationProperties.Resources.InvalidPassword;
                    goto LeaveFunction;
                }
                lock (m_cnCfgDBSQLLockObject)
                {
                    // sReport is passed straight through as the utility's out argument, so its
                    // content comes entirely from SQLDBUtils.VVPairCC.
                    returnStr = SQLDBUtils.VVPairCC(GetCfgDBCn(), out sReport);
                }
            }
            catch (Exception ex)
            {
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }
        LeaveFunction:
            if (returnStr.Length > 0)
            {
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }
            return returnStr;
        }
        #endregion

        /// <summary>
        /// Incrementally fetches the ResultSets table for a caller that keeps an 18-element array
        /// of OLE Automation dates: slots 0 to 15 track individual columns, slot 16 row additions
        /// and slot 17 row deletions. A slot older than its matching server configuration timestamp
        /// marks that part as modified, and the select includes ResultSetID plus only the modified
        /// columns. On success, each modified slot is advanced to the time captured just before the
        /// query. An array shorter than 18 throws on indexing, and the exception is returned as
        /// text.
        /// </summary>
        public static string GetResultSets(string sPw, bool HasOrder, ref double[] arrTimeStamp, short iOrder, out DataTable rsResultSets)
        {
            string returnStr = string.Empty;
            // bModified indexes match arrTimeStamp slot for slot, so both must keep the same
            // layout as the caller's array.
            bool[] bModified = new bool[18];
            bool bAllFalse = true;
            int i = 0;
            DateTime curDateTime;
            string sCmd = null;
            string sOrder = string.Empty;

            rsResultSets = null;

            try
            {
                if (rsResultSets != null)
                {
                    rsResultSets.Clear();
                    rsResultSets.Dispose();
                    rsResultSets = null;
                }
                // A stamp strictly older than the server value counts as modified; an equal stamp
                // does not.
                if (arrTimeStamp[16] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RESULTSET_ADDED")))
                {
                    bModified[16] = true;
                }
                if (arrTimeStamp[17] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RESULTSET_DELETED")))
                {
                    bModified[17] = true;
                }
                //bModified[16] and bModified[17] are different from bModified[0] to [15]
                if (bModified[16])
                {
                    // An addition marks all sixteen column slots and skips the per-column
                    // comparisons. A deletion alone sets only slot 17, which still forces a query;
                    // with no column slot set, that query returns just ResultSetID for the rows
                    // still present.
                    for (i = 0; i <= 15; i++)
                    {
                        bModified[i] = true;
                    }
                }
                else
                {
                    // Each comparison pairs one slot with one named timestamp, and the names and
                    // their slot order must line up with the column list built below.
                    if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_Name")))
                    {
                        bModified[0] = true;
                    }
                    if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_Active")))
                    {
                        bModified[1] = true;
                    }
                    if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_SeqID")))
                    {
                        bModified[2] = true;
                    }
                    if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_ConditionedDatasetName")))
                    {
                        bModified[3] = true;
                    }
                    if (arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_Explanation")))
                    {
                        bModified[4] = true;
                    }
                    if (arrTimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_DCRunID")))
                    {
                        bModified[5] = true;
                    }
                    if (arrTimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_TimeStamp")))
                    {
                        bModified[6] = true;
                    }
                    if (arrTimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_Description")))
                    {
                        bModified[7] = true;
                    }
                    if (arrTimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_Reinitialization")))
                    {
                        bModified[8] = true;
                    }
                    if (arrTimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_Order")))
                    {
                        bModified[9] = true;
                    }
                    if (arrTimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_ModelRunInputID")))
                    {
                        bModified[10] = true;
                    }
                    if (arrTimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_PreRunSnapshotID")))
                    {
                        bModified[11] = true;
                    }
                    if (arrTimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_PostRunSnapshotID")))
                    {
                        bModified[12] = true;
                    }
                    if (arrTimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_Status")))
                    {
                        bModified[13] = true;
                    }
                    if (arrTimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_ModelRunInfo")))
                    {
                        bModified[14] = true;
                    }
                    if (arrTimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_ResultSetID")))
                    {
                        bModified[15] = true;
                    }
                }

                // A single true flag, including the deletion flag on its own, clears bAllFalse.
                for (int j = 0; j < 18; j++)
                {
                    if (bModified[j])
                    {
                        bAllFalse = false;
                        break;
                    }
                }

                // The early exit returns an empty string with rsResultSets still null. When
                // HasOrder is false, the query runs even if nothing is modified and returns
                // ResultSetID alone.
                if (HasOrder && bAllFalse)
                {
                    goto LeaveFunction;
                }

                // ResultSetID is always selected, which is why slot 15 adds no column of its own.
                // For example, with only slot 0 modified and iOrder equal to the Name index, the
                // command becomes "SELECT ResultSetID, Name, NameUserEntered FROM ResultSets ORDER
                // BY Name".
                sCmd = "SELECT ResultSetID";
                if (bModified[0])
                {
                    sCmd = sCmd + ", Name, NameUserEntered";
                }
                if (bModified[1])
                {
                    sCmd = sCmd + ", Active, ActiveUserEntered";
                }
                if (bModified[2])
                {
                    sCmd = sCmd + ", SeqID";
                }
                if (bModified[3])
                {
                    sCmd = sCmd + ", ConditionedDatasetName";
                }
                if (bModified[4])
                {
                    sCmd = sCmd + ", Explanation";
                }
                if (bModified[5])
                {
                    sCmd = sCmd + ", DCRunID";
                }
                if (bModified[6])
                {
                    sCmd = sCmd + ", TimeStamp";
                }
                if (bModified[7])
                {
                    sCmd = sCmd + ", Description, DescriptionUserEntered";
                }
                if (bModified[8])
                {
                    sCmd = sCmd + ", Reinitialization, ReinitializationUserEntered";
                }
                if (bModified[9])
                {
                    // Order is bracketed because it is an SQL reserved word; the same bracketing
                    // is needed in the ORDER BY clause below.
                    sCmd = sCmd + ", [Order]";
                }
                if (bModified[10])
                {
                    sCmd = sCmd + ", ModelRunInputID";
                }
                if (bModified[11])
                {
                    sCmd = sCmd + ", PreRunSnapshotID";
                }
                if (bModified[12])
                {
                    sCmd = sCmd + ", PostRunSnapshotID";
                }
                if (bModified[13])
                {
                    sCmd = sCmd + ", Status";
                }
                if (bModified[14])
                {
                    sCmd = sCmd + ", ModelRunInfo";
                }

                sOrder = string.Empty;
                // sOrder holds the whole FROM and ORDER BY tail, so the command is completed only
                // once iOrder matches one of the indexes from GetOrderIndex. The sort column does
                // not have to be among the selected columns.
                if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "Name"))
                {
                    sOrder = " FROM ResultSets ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "Active"))
                {
                    sOrder = " FROM ResultSets ORDER BY Active";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "SeqID"))
                {
                    sOrder = " FROM ResultSets ORDER BY SeqID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "ConditionedDatasetName"))
                {
                    sOrder = " FROM ResultSets ORDER BY ConditionedDatasetName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "Explanation"))
                {
                    sOrder = " FROM ResultSets ORDER BY Explanation";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "DCRunID"))
                {
                    sOrder = " FROM ResultSets ORDER BY DCRunID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "TimeStamp"))
                {
                    sOrder = " FROM ResultSets ORDER BY TimeStamp";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "Description"))
                {
                    sOrder = " FROM ResultSets ORDER BY Description";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "Reinitialization"))
                {
                    sOrder = " FROM ResultSets ORDER BY Reinitialization";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "Order"))
                {
                    sOrder = " FROM ResultSets ORDER BY [Order]";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "ModelRunInputID"))
                {
                    sOrder = " FROM ResultSets ORDER BY ModelRunInputID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "PreRunSnapshotID"))
                {
                    sOrder = " FROM ResultSets ORDER BY PreRunSnapshotID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "PostRunSnapshotID"))
                {
                    sOrder = " FROM ResultSets ORDER BY PostRunSnapshotID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "Status"))
                {
                    sOrder = " FROM ResultSets ORDER BY Status";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("ResultSets", "ModelRunInfo"))
                {
                    sOrder = " FROM ResultSets ORDER BY ModelRunInfo";
                }
                else
                {
                    // An unrecognised order index exits before any query, which leaves both the
                    // out table null and the timestamps unchanged.
                    returnStr = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto LeaveFunction;
                }
                sCmd = sCmd + sOrder;

                // The time is captured before the query rather than after. A server change stamped
                // while the query runs is therefore later than the stored value, so it is fetched
                // again on the next call.
                curDateTime = DateTime.Now;
                lock (m_cnCfgDBSQLLockObject)
                {
                    returnStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), sCmd, out rsResultSets);
                }
                if (returnStr.Length > 0)
                {
                    goto LeaveFunction;
                }

                // Only modified slots advance, and untouched slots keep their older values. This
                // loop is skipped on any failure, so the same parts are requested again on the
                // next call.
                for (int k = 0; k < 18; k++)
                {
                    if (bModified[k])
                    {
                        arrTimeStamp[k] = curDateTime.ToOADate();
                    }
                }
            }
            catch (Exception ex)
            {
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }
        //Function exit here
        LeaveFunction:
            if (returnStr.Length > 0)
            {
                // On any non-empty result the table is disposed and the out parameter set to null,
                // so an error text always comes with a null table.
                if (rsResultSets != null)
                {
                    rsResultSets.Clear();
                    rsResultSets.Dispose();
                    rsResultSets = null;
                }
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }
            return returnStr;
        }

        /// <summary>
        /// Applies GetResultSets' incremental scheme to the RUNSEQUENCES table with a 9-element
        /// array: slots 0 to 6 are columns, slot 7 tracks additions and slot 8 deletions. SEQID is
        /// always selected, so slot 6 adds no column of its own. The out table is null whenever the
        /// return is non-empty, or when nothing changed while bHasOrder is true.
        /// </summary>
        public static string GetRunSequences(string sPw, bool bHasOrder, ref double[] arrTimeStamp, short iOrder, out DataTable rs)
        {
            string returnStr = string.Empty;
            bool[] bModified = new bool[9];
            bool bAllFalse = true;
            int i = 0;
            DateTime curDateTime;
            string sCmd = null;
            string sOrder = string.Empty;

            rs = null;

            try
            {
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                if (arrTimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCE_ADDED")))
                {
                    bModified[7] = true;
                }
                if (arrTimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCE_DELETED")))
                {
                    bModified[8] = true;
                }
                //bModified[7] and bModified[8] are different from bModified[0] to [6]
                if (bModified[7])
                {
                    // An addition marks slots 0 to 6. A stale RUNSEQUENCE_ADDED stamp therefore
                    // builds "SELECT SEQID, Name, NameUserEntered, MID, Description,
                    // DescriptionUserEntered, Active, ActiveUserEntered, Status, [Order]" followed
                    // by the order tail.
                    for (i = 0; i <= 6; i++)
                    {
                        bModified[i] = true;
                    }
                }
                else
                {
                    // These timestamp names are upper case, unlike the ResultSets names, and are
                    // passed to GetCfgTimeStampIndex exactly as written.
                    if (arrTimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCES_NAME")))
                    {
                        bModified[0] = true;
                    }
                    if (arrTimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCES_MID")))
                    {
                        bModified[1] = true;
                    }
                    if (arrTimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCES_DESCRIPTION")))
                    {
                        bModified[2] = true;
                    }
                    if (arrTimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCES_ACTIVE")))
                    {
                        bModified[3] = true;
                    }
                    if (arrTimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCES_STATUS")))
                    {
                        bModified[4] = true;
                    }
                    if (arrTimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCES_ORDER")))
                    {
                        bModified[5] = true;
                    }
                    if (arrTimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("RUNSEQUENCES_SEQID")))
                    {
                        bModified[6] = true;
                    }
                }

                // The deletion flag in slot 8 alone is enough to clear bAllFalse and force a query
                // returning only SEQID.
                for (int j = 0; j < 9; j++)
                {
                    if (bModified[j])
                    {
                        bAllFalse = false;
                        break;
                    }
                }

                // Returns an empty string with rs null when bHasOrder is set and no slot is stale;
                // otherwise the query always runs.
                if (bHasOrder && bAllFalse)
                {
                    goto LeaveFunction;
                }

                sCmd = "SELECT SEQID";
                if (bModified[0])
                {
                    sCmd = sCmd + ", Name, NameUserEntered";
                }
                if (bModified[1])
                {
                    sCmd = sCmd + ", MID";
                }
                if (bModified[2])
                {
                    sCmd = sCmd + ", Description, DescriptionUserEntered";
                }
                if (bModified[3])
                {
                    sCmd = sCmd + ", Active, ActiveUserEntered";
                }
                if (bModified[4])
                {
                    sCmd = sCmd + ", Status";
                }
                if (bModified[5])
                {
                    sCmd = sCmd + ", [Order]";
                }

                sOrder = string.Empty;
                // Six sort columns are recognised here, and MID is not among them even though it
                // has a timestamp slot and can be selected.
                if (iOrder == AOLSystemHelper.GetOrderIndex("RUNSEQUENCES", "SEQID"))
                {
                    sOrder = " FROM RUNSEQUENCES ORDER BY SEQID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("RUNSEQUENCES", "Name"))
                {
                    sOrder = " FROM RUNSEQUENCES ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("RUNSEQUENCES", "Description"))
                {
                    sOrder = " FROM RUNSEQUENCES ORDER BY Description";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("RUNSEQUENCES", "Active"))
                {
                    sOrder = " FROM RUNSEQUENCES ORDER BY Active";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("RUNSEQUENCES", "Status"))
                {
                    sOrder = " FROM RUNSEQUENCES ORDER BY Status";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("RUNSEQUENCES", "Order"))
                {
                    sOrder = " FROM RUNSEQUENCES ORDER BY [Order]";
                }
                else
                {
                    returnStr = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                    goto LeaveFunction;
                }
                sCmd = sCmd + sOrder;

                // As in GetResultSets, the time is captured before the query so that changes
                // stamped during it are picked up on the next call.
                curDateTime = DateTime.Now;
                lock (m_cnCfgDBSQLLockObject)
                {
                    returnStr = SQLDBUtils.GetCliRS(GetCfgDBCn(), sCmd, out rs);
                }
                if (returnStr.Length > 0)
                {
                    goto LeaveFunction;
                }

                // Advances every modified slot, including the addition and deletion slots, only
                // after a successful read.
                for (int k = 0; k < 9; k++)
                {
                    if (bModified[k])
                    {
                        arrTimeStamp[k] = curDateTime.ToOADate();
                    }
                }
            }
            catch (Exception ex)
            {
                returnStr = ex.Message + "\r\n" + ex.StackTrace;
            }
        //Function exit here
        LeaveFunction:
            if (returnStr.Length > 0)
            {
                // On failure the table is disposed and rs set to null, so a non-empty result never
                // comes with a table.
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                returnStr += "\r\nRoutine="
                       + MethodInfo.GetCurrentMethod().ReflectedType.Name + "."
                       + MethodInfo.GetCurrentMethod().ToString();
            }
            return returnStr;
        }
    }
}

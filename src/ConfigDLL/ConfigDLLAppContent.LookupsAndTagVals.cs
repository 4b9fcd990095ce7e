/*
 * Answers lookup and data-transfer requests against the configuration database, a per-model
 * variable database and a run-info database. It reads rows or block and variable counts from a
 * model's variable database, finds neighbouring IDs by name in a table, in Tags or in Variables,
 * and moves tag values from text-sourced tables into TagVals. Every method except
 * RemoveBlankItemOnEnd returns an error string that is empty on success. Both success and failure
 * go to a HandleErr label, which releases connections, locks or DataTables and appends the routine
 * name. Every call on the shared connection from GetCfgDBCn runs while holding
 * m_cnCfgDBSQLLockObject; variable-database calls open their own connection and unlock the file
 * afterwards.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using AOLLocalization;
using AOLUtils;
using ASCClassLib380;


namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Runs sSQL against the variable database of model iMID and hands back the rows in rs. It
        /// resolves the file path, checks that the file exists, connects (which may lock the file),
        /// then queries. On any failure rs comes back null and the error text says why.
        /// </summary>
        static public string GetCliRsFromVarDB(int iMID, string sSQL, out DataTable rs)
        {
            string sErr = "";

            // Assigned before the try so the out parameter is set on every exit path, including an
            // early path-lookup failure.
            rs = null;

            // Holds the variable database file path returned by GetVarDBPathNameByMID; HandleErr
            // also uses it as the key for unlocking.
            string sCNString = "";
            SqlConnection cnEdit = null;
            // Set by ConnectToVarListDB; HandleErr unlocks only when this is true, so a failed
            // connect does not release a lock this call never took.
            bool bLocked = false;

            try
            {
                sErr = GetVarDBPathNameByMID(iMID, out sCNString);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                // The file is checked on this machine before connecting, and a missing file is
                // reported with a localized message that names the path.
                if (!File.Exists(sCNString))
                {
                    sErr = String.Format(AOLLocalization.Properties.Resources.DoesNotExistOnServerMachine, sCNString);
                    goto HandleErr;
                }

                sErr = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, sCNString, out bLocked, out cnEdit);
                if (sErr != "") goto HandleErr;

                sErr = AOLUtils.SQLDBUtils.GetCliRS(cnEdit, sSQL, out rs);

                // If GetCliRS reports an error but still produced a table, the table is discarded
                // so a caller never receives partial rows alongside an error.
                if (!String.IsNullOrEmpty(sErr) && rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }

            }
            catch (Exception e)
            {
                // Exception text plus stack trace becomes the error, and control falls through to
                // HandleErr for the same cleanup as the goto paths.
                sErr = e.Message + "\r\n" + e.StackTrace;

            }

        // Reached both by goto and by normal completion. The connection is closed unconditionally,
        // while unlocking needs both a lock taken and a known path.
        HandleErr:

            AOLUtils.SQLDBUtils.CloseDBConnection(ref cnEdit, true);
            if (bLocked && !String.IsNullOrEmpty(sCNString))
                VarListDBUtils.UnlockVarListDB(sCNString);

            if (sErr.Length > 0)
            {
                // Appends the class name and method signature so a message passed up through
                // several callers still shows where it started.
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Recounts blocks and variables only when the variable database file was written after
        /// VarDBTime. For example, with VarDBTime at 10:00 and a file write time of 10:05, both
        /// counts are refreshed and VarDBTime becomes 10:05. A second call passing 10:05 returns at
        /// once and leaves numBlock and numVar as the caller passed them. A missing file is not an
        /// error; it only shows up as bVarDBExist false.
        /// </summary>
        static public string GetVDBInfo(int lMID, ref DateTime VarDBTime, out bool bVarDBExist, ref int numBlock, ref int numVar)
        {
            string sErr = "";
            string sDBPathName = "";

            SqlConnection cnEdit = null;
            DateTime FileTime = new DateTime();

            string sSQL = null;
            bool bLocked = false;

            object vFld = DBNull.Value;

            // Cleared before the try so the out value is set even when the path lookup fails.
            bVarDBExist = false;

            try
            {
                sErr = GetVarDBPathNameByMID(lMID, out sDBPathName);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;


                bVarDBExist = File.Exists(sDBPathName);
                // Returns with an empty error; callers must test bVarDBExist to tell "no file"
                // apart from "counts current".
                if (!bVarDBExist) goto HandleErr;


                FileTime = File.GetLastWriteTime(sDBPathName);

                // An equal or older write time means the caller's cached counts are still valid,
                // so no connection is opened.
                if (FileTime <= VarDBTime) goto HandleErr;

                sErr = VarListDBUtils.ConnectToVarListDB(AppContentBase.ProjectName, sDBPathName, out bLocked, out cnEdit);
                if (sErr != "") goto HandleErr;

                // A block is a row with NodeType > 0 and ParentID > 0, and a variable is a row
                // with NodeType = 0. A row with NodeType > 0 and ParentID <= 0 falls into neither
                // count.
                sSQL = "SELECT COUNT(*) AS BCount FROM VarList WHERE NodeType > 0 AND ParentID > 0";
                sErr = AOLUtils.SQLDBUtils.GetConfigInfo(cnEdit, sSQL, out vFld);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                numBlock = Convert.ToInt32(vFld);


                sSQL = "SELECT COUNT(*) AS VCount FROM VarList WHERE NodeType = 0";
                sErr = AOLUtils.SQLDBUtils.GetConfigInfo(cnEdit, sSQL, out vFld);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                numVar = Convert.ToInt32(vFld);

                // The timestamp advances only after both counts succeed, so a failure leaves the
                // older time and the next call retries. numBlock may already hold the new value if
                // the second count failed.
                VarDBTime = FileTime;


            }
            catch (Exception e)
            {
                sErr = e.Message + "\r\n" + e.StackTrace;

            }

        HandleErr:

            AOLUtils.SQLDBUtils.CloseDBConnection(ref cnEdit, true);
            if (bLocked && !String.IsNullOrEmpty(sDBPathName))
                VarListDBUtils.UnlockVarListDB(sDBPathName);

            if (sErr.Length > 0)
            {
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Returns in lID the IDField of the first row, in ascending NameField order, whose
        /// NameField compares with sName by sOpr. For example, sOpr "&gt;" with "Pump" yields the
        /// ID of the smallest name after "Pump". When nothing matches and bRotate is true, it falls
        /// back to the very first row by name. lID stays 0 when the table has no rows at all.
        /// </summary>
        static public string GetIDByNameEx(string TableName, string IDField, string NameField, Object sName, string sOpr, bool bRotate, ref int lID)
        {
            string sErr = "";
            string sSQL = "";
            DataTable rs = null;

            try
            {
                // Reset inside the try so neither a miss nor a failure returns the caller's
                // previous value.
                lID = 0;

                // Single quotes are doubled to keep the text one SQL literal, so Tank'A becomes
                // 'Tank''A'. Convert.ToString of a null object gives an empty string, so a null
                // sName compares against ''.
                string sNameText = Convert.ToString(sName).Replace("'", "''");

                // TableName, IDField, NameField and sOpr go into the statement as given, so the
                // caller must pass real column and table names and a valid comparison operator.
                sSQL = "SELECT TOP 1 " + IDField + " FROM " + TableName + " WHERE " + NameField + " " + sOpr + " " + "'" + sNameText + "'" + " " + "ORDER BY " +
                    NameField;

                // The configuration connection is shared, so each query on it is serialized
                // through m_cnCfgDBSQLLockObject.
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                }

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;


                if (rs.Rows.Count > 0)
                {
                    lID = Convert.ToInt32(rs.Rows[0][IDField]);
                    goto HandleErr;
                }


                // The first table is released here because rs is reused by the fallback query
                // below.
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }

                // The fallback drops the name condition and takes the first row by NameField, so
                // stepping past the last name comes back to the first.
                if (bRotate)
                {
                    sSQL = "SELECT TOP 1 " + IDField + " FROM " + TableName + " " + "ORDER BY " +
                        NameField;

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                    }

                    if (!String.IsNullOrEmpty(sErr)) goto HandleErr;


                    if (rs.Rows.Count > 0)
                    {
                        lID = Convert.ToInt32(rs.Rows[0][IDField]);
                        goto HandleErr;
                    }
                }
            }
            catch (Exception e)
            {
                sErr = e.Message + "\r\n" + e.StackTrace;

            }


        // Shared exit: disposes whichever table is still held, whether the lookup hit, missed or
        // failed.
        HandleErr:
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }

            if (sErr.Length > 0)
            {
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErr;

        }

        /// <summary>
        /// Finds in lID the TID of a tag next to sName in TagName order, limited by a tag-type bit
        /// mask and an optional wildcard filter. "&gt;" and "&gt;=" take the nearest name above,
        /// "&lt;" the nearest below, "&gt;&gt;" the last name and "&lt;&lt;" the first. A relative
        /// search that finds nothing is retried once as "&gt;&gt;" (for "&gt;" and "&gt;=") or
        /// "&lt;&lt;" (for "&lt;"), so a step past either end lands on the last or the first
        /// matching tag.
        /// </summary>
        static public string GetTIDByNameEx(string sFilter, Int16 TagTypes, string sName, string sOpr, ref int lID)
        {
            string sErr = "";
            string sSQL = null;
            DataTable rs = null;

            Int16 TmpType = 0;

            string sOprOp = "";
            string sOprOp0 = "";
            string sOprOp1 = "";

            try
            {
                lID = 0;


                sOprOp = sOpr;

                // A null sName is left null here and, when concatenated into the relative queries
                // below, produces an empty literal.
                if (sName != null) sName = sName.Replace("'", "''");

                // A mask of 127 means every type and adds no type condition. Otherwise bits 1, 2,
                // 4, 8, 16, 32 and 64 select Digital, Analog, PIDOutSP, DigiOut, MultiStateOut,
                // AnalogOut and Other, and the selected types are ORed inside parentheses. For
                // example, 5 gives a clause for Digital OR PIDOutSP.
                if (TagTypes != 127)
                {
                    TmpType = 0;
                    sOprOp0 = "(";

                    // 63 (the six non-Other bits) is built in one step. The later checks for bits
                    // 2 through 32 skip 63 so those types are not added twice, and TmpType is
                    // still 0 here, so no leading OR is added.
                    if (TagTypes == 63)
                    {
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.Digital) +
                            " OR TagType = " + Convert.ToString((Int16)eTagType.Analog) +
                            " OR TagType = " + Convert.ToString((Int16)eTagType.PIDOutSP) +
                            " OR TagType = " + Convert.ToString((Int16)eTagType.DigiOut) +
                            " OR TagType = " + Convert.ToString((Int16)eTagType.MultiStateOut) +
                            " OR TagType = " + Convert.ToString((Int16)eTagType.AnalogOut);

                        TmpType++;

                    }
                    else if ((TagTypes & 1) != 0)
                    {

                        // TmpType counts the terms added so far, and every term after the first is
                        // prefixed with OR.
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.Digital);
                        TmpType++;
                    }
                    if (TagTypes != 63 && (TagTypes & 2) != 0)
                    {
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.Analog);
                        TmpType++;
                    }
                    if (TagTypes != 63 && (TagTypes & 4) != 0)
                    {
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.PIDOutSP);
                        TmpType++;
                    }
                    if (TagTypes != 63 && (TagTypes & 8) != 0)
                    {
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.DigiOut);
                        TmpType++;
                    }
                    if (TagTypes != 63 && (TagTypes & 16) != 0)
                    {
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.MultiStateOut);
                        TmpType++;
                    }
                    if (TagTypes != 63 && (TagTypes & 32) != 0)
                    {
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.AnalogOut);
                        TmpType++;
                    }
                    if ((TagTypes & 64) != 0)
                    {
                        if (TmpType > 0) sOprOp0 = sOprOp0 + " OR ";
                        sOprOp0 = sOprOp0 + " TagType = " + Convert.ToString((Int16)eTagType.Other);
                        TmpType++;
                    }

                    sOprOp0 = sOprOp0 + ")";
                }

                // An empty filter or "*" means no name filter. Otherwise "*" becomes the SQL "%"
                // wildcard, so "FIC*" gives TagName LIKE 'FIC%', which is ANDed with any type
                // clause or used alone.
                if (!(String.IsNullOrEmpty(sFilter) || (sFilter == "*")))
                {
                    sOprOp1 = @"TagName LIKE '" + sFilter.Replace("*", "%").Replace("'", "''") + "'";
                    if (String.IsNullOrEmpty(sOprOp0)) sOprOp0 = sOprOp1;
                    else
                        sOprOp0 = sOprOp0 + " AND " + sOprOp1;
                }


                // Runs at most twice: once with the requested operator and, if that misses, once
                // with ">>" or "<<", which always leaves the loop.
                while (true)
                {

                    // Disposes the first pass's empty table before the second query reuses rs.
                    if(rs != null)
                    {
                        rs.Clear();
                        rs.Dispose();
                        rs = null;
                    }

                    switch (sOprOp)
                    {
                        case ">>":
                            if(String.IsNullOrEmpty(sOprOp0))
                                sSQL = "SELECT TOP 1 TID FROM Tags ORDER BY TagName DESC";
                            else
                                sSQL = "SELECT TOP 1 TID FROM Tags WHERE " + sOprOp0 +
                                    " " + "ORDER BY TagName DESC";

                            break;

                        case "<<":
                            if (String.IsNullOrEmpty(sOprOp0))
                                sSQL = "SELECT TOP 1 TID FROM Tags ORDER BY TagName ASC";
                            else
                                sSQL = "SELECT TOP 1 TID FROM Tags WHERE " + sOprOp0 +
                                " " + "ORDER BY TagName ASC";

                            break;

                        // ">" and ">=" sort ascending so TOP 1 is the closest name at or after
                        // sName. For "<" the descending sort below makes TOP 1 the closest name
                        // before it.
                        case ">":
                        case ">=":
                            if (String.IsNullOrEmpty(sOprOp0))
                                sSQL = "SELECT TOP 1 TID FROM Tags WHERE TagName " + sOpr + " " + "'" + sName + "'" + " " + "ORDER BY TagName ASC";
                            else
                                sSQL = "SELECT TOP 1 TID FROM Tags WHERE " + sOprOp0 +
                                " AND TagName " + sOpr + " " + "'" + sName + "'" + " " + "ORDER BY TagName ASC";

                            break;

                        case "<":
                            if (String.IsNullOrEmpty(sOprOp0))
                                sSQL = "SELECT TOP 1 TID FROM Tags WHERE TagName " + sOpr + " " + "'" + sName + "'" + " " + "ORDER BY TagName DESC";
                            else
                                sSQL = "SELECT TOP 1 TID FROM Tags WHERE " + sOprOp0 +
                                " AND TagName " + sOpr + " " + "'" + sName + "'" + " " + "ORDER BY TagName DESC";

                            break;


                        // Any other operator, including null, ends the search with a localized
                        // error that quotes the operator.
                        default:
                            sErr = String.Format(AOLLocalization.Properties.Resources.UnexpectedOperator, sOprOp);
                            goto HandleErr;

                    }

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                    }

                    if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                    if (rs.Rows.Count > 0)
                    {
                        lID = Convert.ToInt32(rs.Rows[0]["TID"]);
                        goto HandleErr;
                    }


                    // After a miss, ">>" and "<<" give up with lID 0 and no error; a relative
                    // operator is switched to the matching end operator for one more pass.
                    if (sOprOp == ">>" || sOprOp == "<<") goto HandleErr;
                    else
                    {
                        if (sOprOp == "<")
                            sOprOp = "<<";
                        else
                            sOprOp = ">>";
                    }
                }
            }
            catch (Exception e)
            {
                sErr = e.Message + "\r\n" + e.StackTrace;

            }


        HandleErr:
            if(rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }

            if (sErr.Length > 0)
            {
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Variable-table counterpart of GetTIDByNameEx. It returns in lID the VarID of a variable
        /// in model iModelFilter whose Name is next to sName, using the same "&gt;", "&gt;=",
        /// "&lt;", "&gt;&gt;", "&lt;&lt;" rules and the same fallback to the last or first name
        /// when a relative step finds nothing. Unlike the tag search, a model is required, and
        /// there is no type mask.
        /// </summary>
        static public string GetVIDByNameEx(string sFilter, Int16 iModelFilter, string sName, string sOpr, ref int lID)
        {
            string sErr = "";
            string sSQL = null;
            DataTable rs = null;


            string sOprOp = "";

            string sOprOp1 = "";
            string sOprOp2 = "";

            try
            {
                lID = 0;


                sOprOp = sOpr;

                // A zero model is rejected, because every query below is scoped by MID and there
                // is no "all models" form.
                if (iModelFilter == 0)
                {
                    sErr = AOLLocalization.Properties.Resources.ModelFilterMustBeSpecified;
                    goto HandleErr;
                }

                // The MID condition always opens the WHERE clause, so the filter and the name
                // comparison are appended with AND.
                sOprOp2 = " MID = " + Convert.ToString(iModelFilter);


                // Same wildcard handling as the tag search: "*" or empty means no filter,
                // otherwise "*" maps to "%", so "Temp*" becomes Name LIKE 'Temp%'.
                if (!(String.IsNullOrEmpty(sFilter) || (sFilter == "*")))
                {
                    sOprOp1 = @"Name LIKE '" + sFilter.Replace("*", "%").Replace("'", "''") + "'";
                    sOprOp2 = sOprOp2 + " AND " + sOprOp1;
                }


                while (true)
                {

                    if(rs != null)
                    {
                        rs.Clear();
                        rs.Dispose();
                        rs = null;
                    }

                    switch (sOprOp)
                    {
                        case ">>":
                            sSQL = "SELECT TOP 1 VarID FROM Variables WHERE " + sOprOp2 +
                                " " + "ORDER BY Name DESC";

                            break;

                        case "<<":
                            sSQL = "SELECT TOP 1 VarID FROM Variables WHERE " + sOprOp2 +
                                " " + "ORDER BY Name ASC";

                            break;

                        case ">":
                        case ">=":
                            // Double quotes are swapped for AOLConstants.DoubleQuoteReplacement
                            // and single quotes are doubled before sName goes into the literal. A
                            // null sName throws here, and the error is reported through the catch.
                            sName = sName.Replace("\"", AOLConstants.DoubleQuoteReplacement).Replace("'", "''");
                            sSQL = "SELECT TOP 1 VarID FROM Variables WHERE " + sOprOp2 +
                                " AND Name " + sOpr + " " + "'" + sName + "'" + " " + "ORDER BY Name ASC";
                            break;

                        case "<":
                            sName = sName.Replace("\"", AOLConstants.DoubleQuoteReplacement).Replace("'", "''");
                            sSQL = "SELECT TOP 1 VarID FROM Variables WHERE " + sOprOp2 +
                                " AND Name " + sOpr + " " + "'" + sName + "'" + " " + "ORDER BY Name DESC";

                            break;


                        default:
                            sErr = String.Format(AOLLocalization.Properties.Resources.UnexpectedOperator, sOprOp);
                            goto HandleErr;

                    }


                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                    }

                    if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                    if (rs.Rows.Count > 0)
                    {
                        lID = Convert.ToInt32(rs.Rows[0]["VarID"]);
                        goto HandleErr;
                    }


                    // A miss on ">>" or "<<" ends with lID 0 and no error, while a relative miss
                    // retries once at the matching end of the name order.
                    if (sOprOp == ">>" || sOprOp == "<<") goto HandleErr;
                    else
                    {
                        if (sOprOp == "<")
                            sOprOp = "<<";
                        else
                            sOprOp = ">>";
                    }
                }
            }
            catch (Exception e)
            {
                sErr = e.Message + "\r\n" + e.StackTrace;

            }


        HandleErr:
            if(rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }

            if (sErr.Length > 0)
            {
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sErr;

        }

        //Called routines: SQLDBUtils.CreateAttachedJetTable
        //                  SQLDBUtils.ConfirmRSCountsByCN
        static public string TagValFromTextTable(string sPw, bool HasValue, bool HasValQual, string sProjectTopDir)
        {
            // Copies tag values from the textTags table into a TagVals table reached through the
            // configuration connection. After a password check it creates the run-info database
            // and drops any old TagVals link. It then attaches TagVals anew, waits for its TID
            // column, empties it and copies every textTags row. It confirms the row count, drops
            // the link and resets the Tags value columns. The copy maps WeightGood to Value,
            // Dummy3 to Quality and Formula2 to CharVal.
            string sErr = "";
            string sSQL = null;
            string sExtTableName = null;
            int lCount = 0;
            string[] sTableList = new string[1];
            int[] nRsCount = new int[1];
            object vFld = DBNull.Value;

            try
            {
                // Nothing is touched unless sPw matches the password held by the server side.
                if (m_PwOnServer != sPw)
                {
                    sErr = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto HandleErr;
                }

                SQLDBUtils.CreateRunInfoDB(AppContentBase.ProjectName, sProjectTopDir);

                sExtTableName = "TagVals";

                lock (m_cnCfgDBSQLLockObject)
                {
                    // Drops any TagVals table left on the configuration connection before the
                    // attach below creates it again; this call's result is not checked.
                    AOLUtils.SQLDBUtils.DropATable(GetCfgDBCn(), sExtTableName);
                }

                sErr = SQLDBUtils.CreateAttachedJetTable("", sExtTableName, m_ConfigDataFilePathName, AppContentBase.RunInfoDBPathName, "");
                if (!String.IsNullOrEmpty(sErr))
                {
                    sErr = String.Format(AOLLocalization.Properties.Resources.FailedToLinkFromExternalDBErr, sExtTableName) + sErr;
                    goto HandleErr;
                }


                lock (m_cnCfgDBSQLLockObject)
                {
                    // TableReady is checked with the TID column before any statement runs against
                    // the attached table.
                    if (!AOLUtils.SQLDBUtils.TableReady(GetCfgDBCn(), sExtTableName, "TID"))
                    {
                        sErr = String.Format(AOLLocalization.Properties.Resources.LinkedTableFromCannotBeMadeReady, AppContentBase.RunInfoDBPathName);
                        goto HandleErr;
                    }
                }

                sSQL = "DELETE FROM TagVals";
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                }

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                // Rows are counted before the copy so ConfirmRSCountsByCN below can check that
                // TagVals received exactly that many.
                sSQL = "SELECT COUNT(*) As MyCount FROM textTags";
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.GetConfigInfo(GetCfgDBCn(), sSQL, out vFld);
                }

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                lCount = System.Convert.ToInt32(vFld);

                sSQL = "INSERT INTO TagVals (TID, [Value], Quality, CharVal) " +
                    " SELECT TID, WeightGood, Dummy3, Formula2 FROM textTags";

                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                }

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;


                sTableList[0] = "TagVals";
                nRsCount[0] = lCount;

                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.ConfirmRSCountsByCN(GetCfgDBCn(), "13.1", m_PwOnServer, sTableList, nRsCount, false);
                }

                // On a count mismatch the link is dropped before returning the error; on success
                // it is dropped as well, so the attached table exists only for the copy.
                if (!String.IsNullOrEmpty(sErr))
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        AOLUtils.SQLDBUtils.DropATable(GetCfgDBCn(), sExtTableName);
                    }

                    goto HandleErr;
                }

                lock (m_cnCfgDBSQLLockObject)
                {
                    AOLUtils.SQLDBUtils.DropATable(GetCfgDBCn(), sExtTableName);
                }

                //Set Tags so that WeightGood = 1, and Dummy3 and formula2 are empty
                sSQL = "UPDATE Tags SET WeightGood = 1";
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                }

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                sSQL = "UPDATE Tags SET Dummy3 = ''";
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                }

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                sSQL = "UPDATE Tags SET Formula2 = ''";
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                }

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                // Reaching this point means success: sErr is empty, so HandleErr adds nothing and
                // "" is returned.
                goto HandleErr;
            }
            catch (Exception e)
            {
                sErr = e.Message + "\r\n" + e.StackTrace;

            }

        HandleErr:

            if (sErr.Length > 0)
            {
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErr;

        }


        /// <summary>
        /// Loads a tag-values text file into the run-info TagValsTemp table and resolves each
        /// TagName to a configuration TID. It lists unknown names in sRpt, then replaces TagVals
        /// with all TagValsTemp rows and empties TagValsTemp. Each step is paired with a count
        /// check, so any mismatch stops the run with an error.
        /// </summary>
        static public string TagValsTxt2Table(string sPw, string sRunInfoDBDataFilePathName, string sSchemaIni, string sSQL, int nRsCount, string sSubWorkFolder, string sTextFileName, ref string sRpt)
        {
            string sErr = "";
            string sChgSQL = "";
            string sConSQL = "";
            string[] sRptArr = null;
            DataTable rs = null;

            string sConfigDataFilePathName = null;

            try
            {
                bool bNumStarted;
                // The work table name is sSubWorkFolder plus "_Tags", with "A" put in front when
                // it starts with a digit: "7Run" gives "A7Run_Tags" and "Run" gives "Run_Tags".
                sErr = AOLUtils.StringUtils.StartsWithADigit(sSubWorkFolder, out bNumStarted);
                if(sErr!="") goto HandleErr;

                string sWorkTableName;

                if(bNumStarted) 
                    sWorkTableName = "A" + sSubWorkFolder;
                else
                    sWorkTableName = sSubWorkFolder; 


                sWorkTableName = sWorkTableName + "_Tags";


                // Cleared only after the name check, so a failure in StartsWithADigit leaves the
                // caller's sRpt as it was.
                sRpt = "";

                SQLDBUtils.DropATable(RunInfoDBUtils.m_cnRunInfoDBSQL, sWorkTableName);

                sChgSQL = "DELETE FROM TagValsTemp";
                sConSQL = "SELECT COUNT(*) As MyCount FROM TagValsTemp";

                // ChangeAndConfirm runs the DELETE and then requires the count query to return 0,
                // so TagValsTemp starts empty before the file is loaded.
                sErr = SQLDBUtils.ChangeAndConfirm(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL, sConSQL, 0);                  
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                sConSQL = "SELECT COUNT(*) As MyCount FROM TagValsTemp";

                sErr = SQLDBUtils.File2TableC(sPw, RunInfoDBUtils.m_cnRunInfoDBSQL, sSchemaIni, sSQL,
                            sConSQL, nRsCount, sSubWorkFolder, ConfigUtils.AOLSysWorkDirModifiedProjectNameConfig,
                            sTextFileName); 

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                //Reset TID
                sChgSQL = "";
                // With an empty change statement ChangeAndConfirm only checks the count: all
                // nRsCount loaded rows must carry a positive TID from the file.
                sConSQL = "SELECT COUNT(*) As MyCount FROM TagValsTemp WHERE TID > 0";
                sErr = SQLDBUtils.ChangeAndConfirm(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL, sConSQL, nRsCount);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;



                // Every TID is made negative so that rows matched below get a positive
                // configuration TID while unmatched rows stay negative. For example, TID 5 becomes
                // -5; if Tags holds the same TagName with TID 12 it becomes 12, otherwise it stays
                // -5.
                sChgSQL = "UPDATE TagValsTemp SET TID = -TID";

                sErr = SQLDBUtils.ExecuteNonQuery(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                sChgSQL = "";

                sConSQL = "SELECT COUNT(*) As MyCount FROM TagValsTemp WHERE TID > 0";
                // Confirms the negation reached every row before the mapping step relies on the
                // sign.
                sErr = SQLDBUtils.ChangeAndConfirm(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL, sConSQL, 0);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                sConfigDataFilePathName = Path.Combine(AppContentBase.ProjectTopDir, FileNames.ConfigDataFileName);

                if (!File.Exists(sConfigDataFilePathName))
                {
                    sErr = String.Format(AOLLocalization.Properties.Resources.DoesNotExist, sConfigDataFilePathName);
                    goto HandleErr;
                }

                // The lock covers both reading the configuration database name from the shared
                // connection and the join that names that database.
                lock (m_cnCfgDBSQLLockObject)
                {
                    string sCfgDBName = GetCfgDBCn().Database;

                    // The update runs on the run-info connection but reads Tags through a
                    // three-part name, so both databases must be on the same SQL Server instance.
                    sChgSQL = "UPDATE TagValsTemp SET TagValsTemp.TID = [" + sCfgDBName + "].[dbo].[Tags].TID" +
                        " FROM TagValsTemp INNER JOIN [" + sCfgDBName + "].[dbo].[Tags]" +
                        " ON TagValsTemp.TagName = [" + sCfgDBName + "].[dbo].[Tags].TagName";

                    sErr = SQLDBUtils.ExecuteNonQuery(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL);
                    if (!String.IsNullOrEmpty(sErr)) goto HandleErr;
                }



                //Report invalid Tags

                sChgSQL = "SELECT TagName FROM TagValsTemp WHERE TID < 0";


                sErr = SQLDBUtils.GetCliRS(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL, out rs);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;

                // With no unknown names sRpt stays empty; otherwise it holds one localized line
                // per name, joined with CRLF.
                if (rs.Rows.Count <= 0)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                else
                {
                    sRptArr = new string[rs.Rows.Count];

                    int i = 0;
                    foreach (DataRow rw in rs.Rows)
                    {
                        sRptArr[i] = String.Format(AOLLocalization.Properties.Resources.TagDoesNotExistingInTagsTableInConfigMdb, rw["TagName"]);
                        i++;
                    }

                    sRpt = String.Join("\r\n", sRptArr);
                }

                sChgSQL = "DELETE FROM TagVals";

                sConSQL = "SELECT COUNT(*) As MyCount FROM TagVals";

                // TagVals is emptied and confirmed empty before the copy, so the count check below
                // sees only this load.
                sErr = SQLDBUtils.ChangeAndConfirm(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL, sConSQL, 0);

                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;


                // Every TagValsTemp row is copied, including unknown tags whose TID is still
                // negative, which is why the expected count is the full nRsCount.
                sChgSQL = "INSERT INTO TagVals (TID, [Value], Quality, CharVal) " +
                    "SELECT TID, [Value], Quality, CharVal FROM TagValsTemp";

                sErr = SQLDBUtils.ExecuteNonQuery(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL);
                if (!String.IsNullOrEmpty(sErr)) goto HandleErr;


                sConSQL = "SELECT COUNT(*) As MyCount FROM TagVals";

                sErr = SQLDBUtils.ConfirmCount(RunInfoDBUtils.m_cnRunInfoDBSQL, sConSQL, nRsCount);
                if (!String.IsNullOrEmpty(sErr))
                {
                    sErr = AOLLocalization.Properties.Resources.FailedToConfirmTheNumberOfRecordsCopiedToTagValsFromTagValsTempErr + sErr;
                    goto HandleErr;
                }

                sChgSQL = "DELETE FROM TagValsTemp";


                sConSQL = "SELECT COUNT(*) As MyCount FROM TagValsTemp";

                // TagValsTemp is left empty on success, and a failure here gets its own message
                // prefix.
                sErr = SQLDBUtils.ChangeAndConfirm(RunInfoDBUtils.m_cnRunInfoDBSQL, sChgSQL, sConSQL, 0);
                if (!String.IsNullOrEmpty(sErr))
                {
                    sErr = AOLLocalization.Properties.Resources.FailedToCleanTagValsTempAfterItsRecordsHaveBeenCopiedToTagValsTableErr + sErr;
                    goto HandleErr;
                }

            }
            catch (Exception e)
            {
                sErr = e.Message + "\r\n" + e.StackTrace;

            }

        HandleErr:

            if (sErr.Length > 0)
            {
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErr;

        }

        /// <summary>
        /// Drops the run of trailing entries that are empty or whitespace-only and returns the
        /// remaining length. For example, {"a", "", " "} becomes {"a"} and 1 is returned. If every
        /// entry is blank the result is 0 and the array is left at its original size. Blank entries
        /// before the last non-blank one are kept.
        /// </summary>
        static public int RemoveBlankItemOnEnd(ref string[] arrS)
        {
            int lLBoundS = 0;
            int lUBoundS = 0;
            int lCount = 0;
            int i = 0;
            int lEmptyCount = 0;
            int lNewSize = 0;

            lLBoundS = arrS.GetLowerBound(0);
            lUBoundS = arrS.GetUpperBound(0);
            lCount = lUBoundS - lLBoundS + 1;

            lEmptyCount = 0;
            // Scans from the end and stops at the first non-blank entry, so only the trailing run
            // is counted.
            for (i = lUBoundS; i >= lLBoundS; i-- )
            {
                if (String.IsNullOrEmpty(arrS[i].Trim()))
                    lEmptyCount++;
                else
                    break;
            } 

            lNewSize = lCount - lEmptyCount;

            if (lNewSize > 0)
            {
                // Array.Resize keeps the first lNewSize elements, which are exactly the entries
                // before the blank tail.
                Array.Resize(ref arrS, lNewSize);
            }

            return lNewSize;
            
        }

        /// <summary>
        /// Runs each statement in arrSQL on the configuration connection and stores its table in
        /// arrRs at the same index. arrRs must be at least as long as arrSQL. Tables already held
        /// at those indices are disposed first. On any error every table in that index range is
        /// discarded, so the caller gets either all results or none.
        /// </summary>
        static public string GetRSArray(ref string sPw, ref string[] arrSQL, ref DataTable[] arrRs, ref string sIO)
        {
            string sErr = "";
            int lLBoundSql = 0;
            int lUBoundSql = 0;
            int i = 0;

            try
            {
                if (m_PwOnServer != sPw)
                {
                    sErr = AOLLocalization.Properties.Resources.InvalidPassword;
                    goto HandleErr;
                }

                // sIO must parse as a boolean ("True" or "False" in any case; a null string reads
                // as false). When it is true, DeleteEmptyImage runs first and its error aborts the
                // queries.
                if (Convert.ToBoolean(sIO))
                {
                    sErr = DeleteEmptyImage();
                    if (!String.IsNullOrEmpty(sErr)) goto HandleErr;
                }


                lLBoundSql = arrSQL.GetLowerBound(0);
                lUBoundSql = arrSQL.GetUpperBound(0);

                // Old tables are released before any query runs, so a failed run cannot leave
                // stale results from an earlier call mixed with new ones.
                for (i = lLBoundSql; i <= lUBoundSql; i++)
                {
                    if (arrRs[i] != null)
                    {
                        arrRs[i].Clear();
                        arrRs[i].Dispose();
                        arrRs[i] = null;
                    }
                }

                for (i = lLBoundSql; i <= lUBoundSql; i++)
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErr = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), arrSQL[i], out arrRs[i]);
                    }

                    // The first failing statement stops the loop; the tables already filled are
                    // then discarded by HandleErr.
                    if (!String.IsNullOrEmpty(sErr)) goto HandleErr;
                }



            }
            catch (Exception e)
            {
                sErr = e.Message + "\r\n" + e.StackTrace;
            }

        HandleErr:

            if (!String.IsNullOrEmpty(sErr))
            {
                // Error-only cleanup over the same bounds as the query loop, so the all-or-nothing
                // contract holds after a partial run.
                for (i = lLBoundSql; i <= lUBoundSql; i++)
                {
                    if (arrRs[i] != null)
                    {
                        arrRs[i].Clear();
                        arrRs[i].Dispose();
                        arrRs[i] = null;
                    }
                }
            }



            if (sErr.Length > 0)
            {
                sErr += "\r\n" + "Routine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErr;

        }

    }

}

/*
 * Copies one form's configuration in the config database to another form ID by building SQL text
 * from the source rows and running it over the shared connection, holding m_cnCfgDBSQLLockObject
 * for each call. CloneAForm first overwrites the target Forms row, then clones the button, grid,
 * image, label and tag display tables in that order. CloneADisplayTable inserts each display row
 * under a fresh ID and passes the old-to-new ID map to the helpers that copy conditional display,
 * button model and grid row and column rows. Every method returns an empty string on success, or
 * an error text that each caller extends with its own routine name before stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Data;
using ASCLibrary;
using AOLUtils;


using AOLLocalization;
namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {

        #region Clone A Form
        /// <summary>
        /// Clones form iFID into iNewFID. The target Forms row must already exist, because only an
        /// UPDATE is issued for it. The steps run in a fixed order and the first non-empty result
        /// stops the rest. This method starts no transaction and undoes nothing done before a
        /// failure. sFormName is used in the no-record message, and FormName itself is excluded
        /// from the copy. Returns an empty string on success.
        /// </summary>
        public static string CloneAForm(string sPw, string sFormName, int iFID, 
            string sNewFormName, int iNewFID)
        {
            // Empty means success and any text is an error message. The do/while(false) below runs
            // once and uses break as an early exit to the shared cleanup and routine tagging that
            // follow it.
            string functionReturnValue = "";
            DataTable dtbl = null;
            try
            {
                do
                {
                    List<string> lstFldsToExclude = new List<String>();
                    string sFID = iFID.ToString();
                    string sNewFID = iNewFID.ToString();
                    List<string> lstFieldsToExclude = new List<string>();

                    //Forms
                    lstFieldsToExclude.Clear();
                    // FID and FormName stay as they are on the target row, so the clone keeps its
                    // own key and name while every other Forms column is copied from the source.
                    lstFieldsToExclude.Add("FID");
                    lstFieldsToExclude.Add("FormName");
                    // Example: with iFID=12 and iNewFID=40, this reads the row WHERE FID=12 and
                    // updates the row WHERE FID=40.
                    functionReturnValue = UpdateAClonedRecord("Forms", 
                        sFormName,iFID, sNewFormName, iNewFID, 
                        "WHERE FID=" + sFID, 
                        "WHERE FID=" + sNewFID, lstFieldsToExclude);
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    //ButtonDisplay
                    functionReturnValue = CloneADisplayTable("ButtonDisplay", "ButtonCondDisp",
                        sFormName, iFID, sNewFormName, iNewFID, "ButtonID", "WHERE FID=" + sFID, true);
                    // At this point the ButtonDisplay rows have been copied under new ButtonIDs,
                    // together with their ButtonCondDisp and ButtonModel rows. A failure there
                    // ends the clone before any grid is touched.
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    //GridDisplay
                    functionReturnValue = CloneADisplayTable("GridDisplay", "GridCondDisp",
                        sFormName, iFID, sNewFormName, iNewFID, "GridID", "WHERE FID=" + sFID, true);
                    // Cloning GridDisplay also copies the GridRow and GridColumn rows, re-keyed to
                    // the new GridIDs.
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    //ImageDisplay
                    functionReturnValue = CloneADisplayTable("ImageDisplay", "ImageCondDisp",
                        sFormName, iFID, sNewFormName, iNewFID, "ImageID", "WHERE FID=" + sFID, true);
                    // Cloning ImageDisplay leaves the Picture column out of its own insert and
                    // then calls CloneIamges with the old-to-new ID map.
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    //LabelDisplay
                    functionReturnValue = CloneADisplayTable("LabelDisplay", "LabelCondDisp",
                        sFormName, iFID, sNewFormName, iNewFID, "LabelID", "WHERE FID=" + sFID, true);
                    // LabelDisplay goes only through the generic path: new LabelIDs plus
                    // LabelCondDisp rows, with no further child table.
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    //TagDisplay
                    functionReturnValue = CloneADisplayTable("TagDisplay", "", 
                        sFormName, iFID, sNewFormName, iNewFID, "ID", "WHERE FID=" + sFID, true);
                    // TagDisplay passes an empty conditional table name because the tag path never
                    // reads that argument. Its ID column is excluded and not written, and its
                    // three Tag*CondDisp tables are copied by FID rather than by ID map.
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }
                } while (false);
            }
            catch (Exception ex)
            {
                // Exceptions, such as a cast failing on a column value, are turned into text here,
                // so callers only ever see a string result.
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (dtbl != null)
            {
                dtbl.Clear();
                dtbl.Dispose();
                dtbl = null;
            }
            if (functionReturnValue.Length > 0)
            {
                // Example suffix: \r\nRoutine=ConfigDLLAppContent.System.String
                // CloneAForm(System.String, System.String, Int32, System.String, Int32). Each
                // level appends its own line, so an error raised in a helper arrives with one
                // Routine line for every method it passed through.
                functionReturnValue = functionReturnValue + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Copies the first row matched by sSourceCriterion onto the rows matched by
        /// sTargetCriterion in a single UPDATE, skipping the columns in lstFieldsToExclude. Each
        /// column's type comes from GetAOLDataType rather than from the DataTable, and that type
        /// decides how the value is written as an SQL literal. Text columns that are null at the
        /// source are not set, so the target keeps its own value for them. Returns an empty string
        /// on success.
        /// </summary>
        private static string UpdateAClonedRecord(string sTableName, string sFormName, int iFID,
            string sNewFormName, int iNewFID, string sSourceCriterion, string sTargetCriterion, 
            List<string> lstFieldsToExclude)
        {
            string functionReturnValue = "";
            DataTable dtbl = null;
            try
            {
                do
                {
                    string sFID = iFID.ToString();
                    string sNewFID = iNewFID.ToString();
                    string sSQL;
                    List<string> lstFlds = new List<string>();

                    // Example: sTableName Forms with sSourceCriterion WHERE FID=12 gives SELECT *
                    // FROM Forms WHERE FID=12.
                    sSQL = "SELECT * FROM " + sTableName + " " + sSourceCriterion;
                    // Every database call uses GetCfgDBCn while holding m_cnCfgDBSQLLockObject.
                    // The lock covers only that one call, not the whole clone.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out dtbl);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }
                    // A missing source row is reported as an error, not skipped. If several rows
                    // match, only the first is used.
                    if (dtbl.Rows.Count == 0)
                    {
                        functionReturnValue = String.Format(AOLLocalization.Properties.Resources.ThereIsNoRecordAssociatedWithForm, sFormName);
                        break;
                    }
                    DataRow dr = dtbl.Rows[0];
                    sSQL = "UPDATE " + sTableName + " SET ";

                    lstFlds.Clear();
                    // Columns are visited in DataTable order. An error inside this loop breaks
                    // only out of the for; the check after the loop then leaves the do block.
                    for (int k = 0; k < dtbl.Columns.Count; k++)
                    {
                        string sFldNm = dtbl.Columns[k].ColumnName;
                        string sBrFldNm = "[" + sFldNm + "]";
                        if (!lstFieldsToExclude.Contains(sFldNm))
                        {
                            Int16 iDataType;
                            functionReturnValue = AOLUtils.AOLSystemHelper.GetAOLDataType(sTableName, sFldNm,
                                out iDataType);
                            if (functionReturnValue.Length > 0)
                            {
                                break;
                            }

                            // Type codes map to casts: 1 to Int16, 2 to float, 4 to 6 to text, 7
                            // to Int32, 8 to double, 9 to Boolean. Any other code, 3 included, is
                            // an error. A cast throws if the stored value is DBNull or of another
                            // type, and the catch turns that into the error text.
                            if (iDataType == 1)
                            {
                                //Short
                                lstFlds.Add(sBrFldNm + "=" + ((Int16)dr[sFldNm]).ToString());
                            }
                            else if (iDataType == 2)
                            {
                                //Single
                                lstFlds.Add(sBrFldNm + "=" + ((float)dr[sFldNm]).ToString().Replace(",", "."));
                            }
                            else if (iDataType >= 4 && iDataType <= 6)
                            {
                                //sString
                                if (dr[sFldNm] != System.DBNull.Value)
                                {
                                    // Single quotes are doubled inside the literal, so O'Neil is
                                    // written as 'O''Neil'.
                                    lstFlds.Add(sBrFldNm + "='" + dr[sFldNm].ToString().Replace("'", "''") + "'");
                                }
                            }
                            else if (iDataType == 7)
                            {
                                //lngString etc
                                lstFlds.Add(sBrFldNm + "=" + ((Int32)dr[sFldNm]).ToString());
                            }
                            else if (iDataType == 8)
                            {
                                //Double
                                lstFlds.Add(sBrFldNm + "=" + ((double)dr[sFldNm]).ToString().Replace(",", "."));
                            }
                            else if (iDataType == 9)
                            {
                                //Bool
                                lstFlds.Add(sBrFldNm + "=" + ((Boolean)dr[sFldNm]).ToString());
                            }
                            else
                            {
                                // An unmapped type code stops the copy of this row with a message
                                // naming the column and the table.
                                functionReturnValue = String.Format(AOLLocalization.Properties.Resources.UnexpectedDataTypeEncounteredWhileProcessFieldForTable, sFldNm, sTableName);
                                break;
                            }
                        }
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    // Example: a Short column holding 3 and a text column holding Main give UPDATE
                    // Forms SET [Col1]=3, [Col2]='Main' WHERE FID=40.
                    sSQL = sSQL + string.Join(", ", lstFlds) + " " + sTargetCriterion;
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }
                } while (false);
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            // dtbl is cleared and disposed on every path, including after an exception, before the
            // result is returned.
            if (dtbl != null)
            {
                dtbl.Clear();
                dtbl.Dispose();
                dtbl = null;
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Inserts a copy of every sTableName row matched by sSourceCriterion under form iNewFID,
        /// then copies the dependent rows. For every table except TagDisplay, each row gets a new
        /// ID from GetNextID. That ID is recorded in lstExistingID and dicOldIDNewID so the
        /// conditional display, ButtonModel, GridRow/GridColumn and image steps can relink their
        /// rows. With bConfirmCompletion set, the inserted rows are checked through
        /// ChangeAndConfirm before the children are copied. Returns an empty string on success.
        /// </summary>
        private static string CloneADisplayTable(string sTableName, string sConditionalDisplayTableName, 
            string sFormName, int iFID, string sNewFormName, int iNewFID, string sIDFieldName, 
            string sSourceCriterion, bool bConfirmCompletion)
        {
            string functionReturnValue = "";
            DataTable dtbl = null;
            string sFID, sNewID;
            string sSQL = "";
            string sConfirmSQL = "";
            string sFldNm, sBrFldNm;
            List<string> lstFldsToExclude, lstFlds, lstVals;
            int iExistingID;
            Int16 iDataType;
            // Stays -1 until the first non-tag row is processed. It holds the most recent new ID,
            // which the confirm query uses.
            int iNewIDToAdd = -1;
            // Counts successful inserts. Only the TagDisplay confirmation reads it.
            int iExpectedRecCount = 0;
            // lstExistingID keeps the old IDs in source row order, and dicOldIDNewID maps each one
            // to the ID its copy received. Both stay empty for TagDisplay.
            List<int> lstExistingID= null;
            Dictionary<int, int> dicOldIDNewID= null;
            bool bProcessingTagDisplay = false;

            try
            {
                do
                {
                    // The comparison ignores case, so tagdisplay also selects the tag path.
                    bProcessingTagDisplay = sTableName.Equals("TagDisplay", StringComparison.InvariantCultureIgnoreCase);
                    lstExistingID = new List<int>();
                    dicOldIDNewID = new Dictionary<int, int>();
                    sFID = iFID.ToString();
                    sNewID = iNewFID.ToString();
                    // Example: SELECT * FROM ButtonDisplay WHERE FID=12.
                    sSQL = "SELECT * FROM " + sTableName + " " + sSourceCriterion;
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out dtbl);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    // The ID column and FID are excluded from the column loop because they are
                    // written explicitly at the head of each insert. For TagDisplay the ID column
                    // is not written at all.
                    lstFldsToExclude = new List<string>();
                    lstFldsToExclude.Add(sIDFieldName);
                    lstFldsToExclude.Add("FID");
                    // For ImageDisplay, the Picture column is not copied by this insert.
                    if (sTableName.Equals("ImageDisplay", StringComparison.InvariantCultureIgnoreCase))
                    {
                        lstFldsToExclude.Add("Picture");
                    }

                    lstFlds = new List<string>();
                    lstVals = new List<string>();
                    // If no row matches, nothing is inserted, and the child steps still run with
                    // an empty ID list.
                    foreach (DataRow dr in dtbl.Rows)
                    {
                        lstFlds.Clear();
                        lstVals.Clear();

                        if (!bProcessingTagDisplay)
                        {
                            lock (m_cnCfgDBSQLLockObject)
                            {
                                // GetNextID is called once per row, after the previous row's
                                // INSERT has run. The lock is released between this call and the
                                // INSERT that uses the ID.
                                iNewIDToAdd = AOLUtils.SQLDBUtils.GetNextID(GetCfgDBCn(), sTableName, sIDFieldName);
                            }
                            // Only the error result of this lookup matters here, because iDataType
                            // is assigned again for each column below.
                            functionReturnValue = AOLUtils.AOLSystemHelper.GetAOLDataType(sTableName, sIDFieldName,
                                out iDataType);
                            if (functionReturnValue.Length > 0)
                            {
                                break;
                            }

                            // The ID column must hold a boxed Int32, otherwise the cast throws and
                            // the catch reports it.
                            iExistingID = (int)dr[sIDFieldName];
                            lstExistingID.Add(iExistingID);
                            // Dictionary.Add throws if the same old ID appears twice, and that is
                            // reported as an error.
                            dicOldIDNewID.Add(iExistingID, iNewIDToAdd);

                            //First Processed the ID fields
                            lstFlds.Add(sIDFieldName);
                            // The new ID goes first, under the bare column name, followed by FID.
                            lstVals.Add(iNewIDToAdd.ToString());
                        }
                        // FID is always set to the new form, which re-parents the copied row.
                        lstFlds.Add("FID");
                        lstVals.Add(sNewID);

                        // Same type-driven value formatting as in UpdateAClonedRecord, here split
                        // into parallel column and value lists for an INSERT.
                        for (int k = 0; k < dtbl.Columns.Count; k++)
                        {
                            sFldNm = dtbl.Columns[k].ColumnName;
                            sBrFldNm = "[" + sFldNm + "]";
                            if (!lstFldsToExclude.Contains(sFldNm))
                            {
                                functionReturnValue = AOLUtils.AOLSystemHelper.GetAOLDataType(sTableName, sFldNm,
                                    out iDataType);
                                if (functionReturnValue.Length > 0)
                                {
                                    break;
                                }

                                if (iDataType == 1)
                                {
                                    //Short
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Int16)dr[sFldNm]).ToString());
                                }
                                else if (iDataType == 2)
                                {
                                    //Single
                                    lstFlds.Add(sBrFldNm);
                                    // Replacing the comma gives a point decimal separator in the
                                    // literal when the current culture writes a comma, so 2,5
                                    // becomes 2.5.
                                    lstVals.Add(((float)dr[sFldNm]).ToString().Replace(",", "."));
                                }
                                else if (iDataType >= 4 && iDataType <= 6)
                                {
                                    //sString
                                    if (dr[sFldNm] != System.DBNull.Value)
                                    {
                                        // A null text column is left out of both lists, so the new
                                        // row takes whatever the database gives an omitted column.
                                        lstFlds.Add(sBrFldNm);
                                        lstVals.Add("'" + dr[sFldNm].ToString().Replace("'", "''") + "'");
                                    }
                                }
                                else if (iDataType == 7)
                                {
                                    //lngString etc
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Int32)dr[sFldNm]).ToString());
                                }
                                else if (iDataType == 8)
                                {
                                    //Double
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((double)dr[sFldNm]).ToString().Replace(",", "."));
                                }
                                else if (iDataType == 9)
                                {
                                    //Bool
                                    lstFlds.Add(sBrFldNm);
                                    // Boolean.ToString writes True or False as the literal.
                                    lstVals.Add(((Boolean)dr[sFldNm]).ToString());
                                }
                                else
                                {
                                    functionReturnValue = String.Format(AOLLocalization.Properties.Resources.UnexpectedDataTypeEncounteredWhileProcessFieldForTable, sFldNm, sTableName);
                                    break;
                                }
                            }
                        }
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }

                        // Example for a button row: INSERT INTO ButtonDisplay (ButtonID, FID,
                        // [Col1], [Col2]) VALUES (57, 40, 3, 'Main').
                        sSQL = "INSERT INTO " + sTableName + " (" + String.Join(", ", lstFlds) +
                            ") VALUES (" + String.Join(", ", lstVals) + ")";
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            functionReturnValue = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                        }
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }
                        // Only rows whose INSERT returned no error are counted, because any error
                        // breaks out of the loop first.
                        iExpectedRecCount += 1;
                        // The confirm query is rebuilt for each row, so after the loop it refers
                        // only to the last inserted row, looked up by the new FID and its new ID.
                        if (bConfirmCompletion && !bProcessingTagDisplay)
                        {
                            sConfirmSQL = "SELECT COUNT(*) As MyCount FROM " + sTableName +
                                " WHERE FID=" + sNewID + " AND " + sIDFieldName + "=" + iNewIDToAdd.ToString();
                        }
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    //for tag display we'll confirm at the end
                    if (bConfirmCompletion)
                    {
                        // For tags, the count of all rows under the new FID is checked against
                        // iExpectedRecCount. For example, five copied tag rows give an expected
                        // count of 5.
                        if (bProcessingTagDisplay)
                        {
                            sConfirmSQL = "SELECT COUNT(*) As MyCount FROM " + sTableName +
                                " WHERE FID=" + sNewID;
                            lock (m_cnCfgDBSQLLockObject)
                            {
                                // ChangeAndConfirm receives an empty change statement, so only the
                                // confirm query and the expected count apply.
                                functionReturnValue = AOLUtils.SQLDBUtils.ChangeAndConfirm(GetCfgDBCn(),
                                    "", sConfirmSQL, iExpectedRecCount);
                            }
                            if (functionReturnValue.Length > 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // When no row was inserted, sConfirmSQL is still empty and nothing is
                            // confirmed.
                            if (sConfirmSQL.Length > 0)
                            {
                                lock (m_cnCfgDBSQLLockObject)
                                {
                                    // The expected count is 1, because the query selects a single
                                    // new ID.
                                    functionReturnValue = AOLUtils.SQLDBUtils.ChangeAndConfirm(GetCfgDBCn(),
                                        "", sConfirmSQL, 1);
                                }
                                if (functionReturnValue.Length > 0)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // Conditional display rows are relinked through the ID map, so this step must
                    // run after every display row has received its new ID.
                    if (!bProcessingTagDisplay)
                    {
                        functionReturnValue = CloneAConditionalDisplayTable(sConditionalDisplayTableName,
                            sFormName, iFID, sNewFormName, iNewFID, sIDFieldName, lstExistingID, dicOldIDNewID);
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Each of the three tag conditional tables is copied by FID and does not
                        // depend on tag row IDs.
                        functionReturnValue = CloneATagConditionalDisplayTable("TagLabelCondDisp", sFormName, iFID, sNewFormName, iNewFID);
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }

                        functionReturnValue = CloneATagConditionalDisplayTable("TagUnitsCondDisp", sFormName, iFID, sNewFormName, iNewFID);
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }

                        functionReturnValue = CloneATagConditionalDisplayTable("TagValueCondDisp", sFormName, iFID, sNewFormName, iNewFID);
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }
                    }

                    // The table-specific children are copied last, using the same lstExistingID
                    // and dicOldIDNewID.
                    if (sTableName.Equals("ButtonDisplay", StringComparison.InvariantCultureIgnoreCase))
                    {
                        functionReturnValue = CloneButtonModelTable(sFormName, iFID,
                            sNewFormName, iNewFID, lstExistingID, dicOldIDNewID);
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }
                    }
                    else if (sTableName.Equals("GridDisplay", StringComparison.InvariantCultureIgnoreCase))
                    {
                        //Clone GridRow from GridDisplay

                        functionReturnValue = CloneAGridRowGridColTable("GridRow", sFormName, iFID,
                            sNewFormName, iNewFID, "GridID", lstExistingID, dicOldIDNewID);
                        // GridRow failed; GridColumn is not attempted.
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }

                        // GridColumn uses the same GridID map as GridRow.
                        functionReturnValue = CloneAGridRowGridColTable("GridColumn", sFormName, iFID,
                            sNewFormName, iNewFID, "GridID", lstExistingID, dicOldIDNewID);
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }

                    }
                    else if (sTableName.Equals("ImageDisplay", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Image rows are passed the same old-to-new ID map.
                        functionReturnValue = CloneIamges(sFormName, iFID, sNewFormName, iNewFID,
                            lstExistingID, dicOldIDNewID);
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }
                    }
                } while (false);
            }
            catch (Exception ex)
            {
                // An exception from any step or child lands here, and the remaining steps are
                // skipped.
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (dtbl != null)
            {
                dtbl.Clear();
                dtbl.Dispose();
                dtbl = null;
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }


        /// <summary>
        /// Copies at most one conditional display row for each old ID in lstExistingID, writing it
        /// under the matching new ID from dicOldIDNewID. An old ID with no row is skipped, and two
        /// or more rows stop the copy with an error. CondID is not written. Rows already inserted
        /// for earlier IDs remain. Returns an empty string on success.
        /// </summary>
        private static string CloneAConditionalDisplayTable(string sTableName, string sFormName, int iFID,
        string sNewFormName, int iNewFID, string sIDFieldName, List<int> lstExistingID, 
        Dictionary<int, int> dicOldIDNewID)
        {
            string functionReturnValue = "";
            DataTable dtbl = null;

            try
            {
                string sFID = iFID.ToString();
                string sNewFID = iNewFID.ToString();
                string sSQL;
                DataRow dr;
                List<string> lstFlsToExclude = new List<string>();
                string sFldNm, sBrFldNm;
                List<string> lstFlds, lstVals;
                Int16 iDataType;
                int iNewIDToAdd;

                // The key column is written explicitly with the new ID, and CondID is left out of
                // the insert.
                lstFlsToExclude.Add(sIDFieldName);
                lstFlsToExclude.Add("CondID");
                lstFlds = new List<string>();
                lstVals = new List<string>();

                // There is no do/while here, so a break inside this foreach leaves the loop
                // directly and goes to the cleanup.
                foreach (int iCurOldID in lstExistingID)
                {
                    // The table from the previous ID is released before the next query refills
                    // dtbl.
                    if (dtbl != null)
                    {
                        dtbl.Clear();
                        dtbl.Dispose();
                        dtbl = null;
                    }
                    lstFlds.Clear();
                    lstVals.Clear();

                    // Example: SELECT * FROM ButtonCondDisp WHERE ButtonID=8.
                    sSQL = "SELECT * FROM " + sTableName + " WHERE " + sIDFieldName + "=" + iCurOldID.ToString();
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out dtbl);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    // An ID without a conditional row simply has nothing to copy.
                    if (dtbl.Rows.Count == 0)
                    {
                        continue;
                    }

                    if (dtbl.Rows.Count >= 2)
                    {
                        // A second row for one ID is treated as an error rather than copying both.
                        functionReturnValue = String.Format(AOLLocalization.Properties.Resources.MoreThanOneRecordIsEncounteredWhileCloningConditionalDisplayForTable, sTableName);
                        break;
                    }

                    dr = dtbl.Rows[0];
                    // Every ID in lstExistingID was added to dicOldIDNewID together with it, so
                    // this lookup finds a value. An ID not in the map would throw
                    // KeyNotFoundException.
                    iNewIDToAdd = dicOldIDNewID[iCurOldID];

                    // The new ID goes first, under the bare column name.
                    lstFlds.Add(sIDFieldName);
                    lstVals.Add(iNewIDToAdd.ToString());

                    for (int k = 0; k < dtbl.Columns.Count; k++)
                    {
                        sFldNm = dtbl.Columns[k].ColumnName;
                        sBrFldNm = "[" + sFldNm + "]";
                        if (!lstFlsToExclude.Contains(sFldNm))
                        {
                            functionReturnValue = AOLUtils.AOLSystemHelper.GetAOLDataType(sTableName, sFldNm,
                                out iDataType);
                            if (functionReturnValue.Length > 0)
                            {
                                break;
                            }

                            if (iDataType == 1)
                            {
                                //Short
                                lstFlds.Add(sBrFldNm);
                                lstVals.Add(((Int16)dr[sFldNm]).ToString());
                            }
                            else if (iDataType == 2)
                            {
                                //Single
                                lstFlds.Add(sBrFldNm);
                                lstVals.Add(((float)dr[sFldNm]).ToString().Replace(",", "."));
                            }
                            else if (iDataType >= 4 && iDataType <= 6)
                            {
                                //sString
                                if (dr[sFldNm] != System.DBNull.Value)
                                {
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add("'" + dr[sFldNm].ToString().Replace("'", "''") + "'");
                                }
                            }
                            else if (iDataType == 7)
                            {
                                //lngString etc
                                lstFlds.Add(sBrFldNm);
                                lstVals.Add(((Int32)dr[sFldNm]).ToString());
                            }
                            else if (iDataType == 8)
                            {
                                //Double
                                lstFlds.Add(sBrFldNm);
                                lstVals.Add(((double)dr[sFldNm]).ToString().Replace(",", "."));
                            }
                            else if (iDataType == 9)
                            {
                                //Boolean
                                lstFlds.Add(sBrFldNm);
                                lstVals.Add(((Boolean)dr[sFldNm]).ToString());
                            }
                            else
                            {
                                functionReturnValue = String.Format(AOLLocalization.Properties.Resources.UnexpectedDataTypeEncounteredWhileProcessFieldForTable, sFldNm, sTableName);
                                break;
                            }
                        }
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    // Example: INSERT INTO ButtonCondDisp (ButtonID, [Col1]) VALUES (57, 2).
                    sSQL = "INSERT INTO " + sTableName + " (" + String.Join(", ", lstFlds) +
                        ") VALUES (" + String.Join(", ", lstVals) + ")";

                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through leaves the rows already inserted for earlier IDs in
                // place.
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (dtbl != null)
            {
                dtbl.Clear();
                dtbl.Dispose();
                dtbl = null;
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }


        /// <summary>
        /// Copies every row of sTableName whose FID is iFID so that it belongs to iNewFID, writing
        /// FID explicitly and leaving CondID out. These rows are tied to the form rather than to
        /// individual tag IDs, so no ID map is needed. Returns an empty string on success. Rows
        /// already inserted stay if a later one fails.
        /// </summary>
        private static string CloneATagConditionalDisplayTable(string sTableName, string sFormName, int iFID,
        string sNewFormName, int iNewFID)
        {
            string functionReturnValue = "";
            DataTable dtbl = null;
            try
            {
                do
                {
                    string sSQL;
                    string sFID = iFID.ToString();
                    string sNewFID = iNewFID.ToString();
                    List<string> lstFlsToExclude = new List<string>();
                    // FID is excluded from the loop because it is written first with the new form
                    // ID. CondID is not written at all.
                    lstFlsToExclude.Add("FID");
                    lstFlsToExclude.Add("CondID");
                    List<string> lstFlds, lstVals;

                    lstFlds = new List<string>();
                    lstVals = new List<string>();

                    // Example: SELECT * FROM TagLabelCondDisp WHERE FID=12 ORDER BY CondID. The
                    // ordering makes the copies get inserted in source CondID order.
                    sSQL = "SELECT * FROM " + sTableName + " WHERE FID=" + sFID + " ORDER BY CondID";
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out dtbl);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    string sFldNm, sBrFldNm;
                    Int16 iDataType;
                    // With no matching rows the loop does nothing and the method returns an empty
                    // string.
                    foreach (DataRow dtblRow in dtbl.Rows)
                    {
                        lstFlds.Clear();
                        lstVals.Clear();
                        // Every copied row gets the new FID first, ahead of the looped columns.
                        lstFlds.Add("FID");
                        lstVals.Add(sNewFID);
                        for (int k = 0; k < dtbl.Columns.Count; k++)
                        {
                            sFldNm = dtbl.Columns[k].ColumnName;
                            sBrFldNm = "[" + sFldNm + "]";
                            if (!lstFlsToExclude.Contains(sFldNm))
                            {
                                functionReturnValue = AOLUtils.AOLSystemHelper.GetAOLDataType(sTableName, sFldNm,
                                    out iDataType);
                                if (functionReturnValue.Length > 0)
                                {
                                    break;
                                }

                                if (iDataType == 1)
                                {
                                    //Short
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Int16)dtblRow[sFldNm]).ToString());
                                }
                                else if (iDataType == 2)
                                {
                                    //Single
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((float)dtblRow[sFldNm]).ToString().Replace(",", "."));
                                }
                                else if (iDataType >= 4 && iDataType <= 6)
                                {
                                    //sString
                                    if (dtblRow[sFldNm] != System.DBNull.Value)
                                    {
                                        lstFlds.Add(sBrFldNm);
                                        lstVals.Add("'" + dtblRow[sFldNm].ToString().Replace("'", "''") + "'");
                                    }
                                }
                                else if (iDataType == 7)
                                {
                                    //lngString etc
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Int32)dtblRow[sFldNm]).ToString());
                                }
                                else if (iDataType == 8)
                                {
                                    //Double
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((double)dtblRow[sFldNm]).ToString().Replace(",", "."));
                                }
                                else if (iDataType == 9)
                                {
                                    //Boolean
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Boolean)dtblRow[sFldNm]).ToString());
                                }
                                else
                                {
                                    functionReturnValue = String.Format(AOLLocalization.Properties.Resources.UnexpectedDataTypeEncounteredWhileProcessFieldForTable, sFldNm, sTableName);
                                    break;
                                }
                            }
                        }
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }

                        // Example: INSERT INTO TagLabelCondDisp (FID, [Col1]) VALUES (40, 'Main').
                        sSQL = "INSERT INTO " + sTableName + " (" + String.Join(", ", lstFlds) +
                            ") VALUES (" + String.Join(", ", lstVals) + ")";

                        lock (m_cnCfgDBSQLLockObject)
                        {
                            functionReturnValue = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                        }
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }
                    }
                } while (false);
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (dtbl != null)
            {
                dtbl.Clear();
                dtbl.Dispose();
                dtbl = null;
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return functionReturnValue;
        }


        /// <summary>
        /// Adds a ButtonModel row for each existing pair whose ButtonID belongs to the source
        /// form's buttons, pointing at the new ButtonID and keeping the same MID. The whole table
        /// is read and filtered in memory against lstExistingID. Only ButtonID and MID are written.
        /// All inserts are passed to ExecuteCommands in one call. With no matching row it returns
        /// an empty string without writing.
        /// </summary>
        private static string CloneButtonModelTable(string sFormName, int iFID,
            string sNewFormName, int iNewFID, List<int> lstExistingID, Dictionary<int, int> dicOldIDNewID)
        {
            string functionReturnValue = "";
            DataTable dtbl = null;
            string sSQL;
            int iExistingButtonID, iNewButtonID, iMID;
            List<string> lstSQLToExec = null;

            try
            {
                do
                {
                    string sFID = iFID.ToString();
                    string sNewFID = iNewFID.ToString();
                    lstSQLToExec = new List<string>();
                    List<string> lstFlsToExclude = new List<string>();

                    lstFlsToExclude.Add("ButtonID");
                    lstFlsToExclude.Add("ID");

                    // The whole table is read, ordered by ID, so the new rows are queued in the
                    // order of the source rows' IDs.
                    sSQL = "SELECT * FROM ButtonModel ORDER BY ID";
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out dtbl);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    foreach (DataRow dr in dtbl.Rows)
                    {
                        // ButtonID and MID must hold boxed Int32 values, otherwise the casts throw
                        // and the catch reports it.
                        iExistingButtonID = (int)dr["ButtonID"];
                        if (lstExistingID.Contains(iExistingButtonID))
                        {
                            iNewButtonID = dicOldIDNewID[iExistingButtonID];
                            iMID = (int)dr["MID"];
                            // Example: a row with ButtonID 8 and MID 3, where 8 maps to 57, yields
                            // INSERT INTO ButtonModel (ButtonID, MID) VALUES (57, 3).
                            lstSQLToExec.Add("INSERT INTO ButtonModel (ButtonID, MID) VALUES ("
                                + iNewButtonID.ToString() + ", " + iMID.ToString() + ")");
                        }
                    }
                    // No matching button model rows is not an error: break leaves with an empty
                    // result.
                    if (lstSQLToExec.Count == 0)
                    {
                        break;
                    }

                    string[] arrSQLToBeExec = lstSQLToExec.ToArray();
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        // The statements go in one ExecuteCommands call rather than one
                        // ExecuteNonQuery per row, and the lock is held for the whole batch.
                        functionReturnValue = AOLUtils.SQLDBUtils.ExecuteCommands(GetCfgDBCn(),
                            arrSQLToBeExec);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }
                } while (false);
            }
            catch (Exception ex)
            {
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (dtbl != null)
            {
                dtbl.Clear();
                dtbl.Dispose();
                dtbl = null;
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Copies the GridRow or GridColumn rows that belong to the source form's grids. Each copy
        /// gets a new RowID or ColID from GetNextID, and its sIDFieldName column points at the new
        /// GridID. Any sTableName other than GridRow is treated as keyed by ColID. The table is
        /// read whole, in key order, and filtered against lstExistingID. Returns an empty string on
        /// success.
        /// </summary>
        private static string CloneAGridRowGridColTable(string sTableName, string sFormName, int iFID,
        string sNewFormName, int iNewFID, string sIDFieldName, List<int> lstExistingID,
        Dictionary<int, int> dicOldIDNewID)
        {
            string functionReturnValue = "";
            DataTable dtbl = null;
            try
            {
                do
                {
                    string sFID = iFID.ToString();
                    string sNewFID = iNewFID.ToString();
                    string sSQL;
                    List<string> lstFlsToExclude, lstFlds, lstVals;
                    string sFldNm, sBrFldNm;
                    Int16 iDataType;
                    int iNewIDToAdd;
                    string sOrderKeyNm;

                    // The comparison ignores case; every other name, GridColumn included, uses
                    // ColID.
                    if (sTableName.Equals("GridRow", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sOrderKeyNm = "RowID";
                    }
                    else
                    {
                        sOrderKeyNm = "ColID";

                    }
                    // Both the grid ID column and the row or column key are written explicitly at
                    // the head of each insert, so the loop skips them.
                    lstFlsToExclude = new List<string>();
                    lstFlsToExclude.Add(sIDFieldName);
                    lstFlsToExclude.Add(sOrderKeyNm);

                    lstFlds = new List<string>();
                    lstVals = new List<string>();


                    // Example: SELECT * FROM GridColumn ORDER BY ColID. This reads rows of every
                    // grid, and the ones that belong to other forms are skipped below.
                    sSQL = "SELECT * FROM " + sTableName + " ORDER BY " + sOrderKeyNm;
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out dtbl);
                    }
                    if (functionReturnValue.Length > 0)
                    {
                        break;
                    }

                    foreach (DataRow dtblRow in dtbl.Rows)
                    {
                        lstFlds.Clear();
                        lstVals.Clear();

                        // The filter reads the GridID column by name, while the new value is
                        // written under sIDFieldName. Both callers pass GridID for it.
                        int iOldID = (int)dtblRow["GridID"];
                        if (!lstExistingID.Contains(iOldID))
                        {
                            continue;
                        }

                        lock (m_cnCfgDBSQLLockObject)
                        {
                            // A new RowID or ColID is requested for each copied row, after the
                            // previous row's INSERT has run.
                            iNewIDToAdd = AOLUtils.SQLDBUtils.GetNextID(GetCfgDBCn(), sTableName, sOrderKeyNm);
                        }

                        lstFlds.Add(sIDFieldName);
                        // Maps the row's old grid to the grid copy made in CloneADisplayTable. For
                        // example, GridID 8 mapped to 61 writes 61.
                        lstVals.Add(dicOldIDNewID[iOldID].ToString());

                        lstFlds.Add(sOrderKeyNm);
                        lstVals.Add(iNewIDToAdd.ToString());

                        for (int k = 0; k < dtbl.Columns.Count; k++)
                        {
                            sFldNm = dtbl.Columns[k].ColumnName;
                            sBrFldNm = "[" + sFldNm + "]";
                            if (!lstFlsToExclude.Contains(sFldNm))
                            {
                                functionReturnValue = AOLUtils.AOLSystemHelper.GetAOLDataType(sTableName, sFldNm,
                                    out iDataType);
                                if (functionReturnValue.Length > 0)
                                {
                                    break;
                                }

                                if (iDataType == 1)
                                {
                                    //Short
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Int16)dtblRow[sFldNm]).ToString());
                                }
                                else if (iDataType == 2)
                                {
                                    //Single
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((float)dtblRow[sFldNm]).ToString().Replace(",", "."));
                                }
                                else if (iDataType >= 4 && iDataType <= 6)
                                {
                                    //sString
                                    if (dtblRow[sFldNm] != System.DBNull.Value)
                                    {
                                        lstFlds.Add(sBrFldNm);
                                        lstVals.Add("'" + dtblRow[sFldNm].ToString().Replace("'", "''") + "'");
                                    }
                                }
                                else if (iDataType == 7)
                                {
                                    //lngString etc
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Int32)dtblRow[sFldNm]).ToString());
                                }
                                else if (iDataType == 8)
                                {
                                    //Double
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((double)dtblRow[sFldNm]).ToString().Replace(",", "."));
                                }
                                else if (iDataType == 9)
                                {
                                    //Boolean
                                    lstFlds.Add(sBrFldNm);
                                    lstVals.Add(((Boolean)dtblRow[sFldNm]).ToString());
                                }
                                else
                                {
                                    functionReturnValue = String.Format(AOLLocalization.Properties.Resources.UnexpectedDataTypeEncounteredWhileProcessFieldForTable, sFldNm, sTableName);
                                    break;
                                }
                            }
                        }
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }

                        // Example: INSERT INTO GridRow (GridID, RowID, [Col1]) VALUES (61, 205,
                        // 'Main').
                        sSQL = "INSERT INTO " + sTableName + " (" + String.Join(", ", lstFlds) +
                            ") VALUES (" + String.Join(", ", lstVals) + ")";
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            functionReturnValue = AOLUtils.SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), sSQL);
                        }
                        if (functionReturnValue.Length > 0)
                        {
                            break;
                        }
                    }
                } while (false);
            }
            catch (Exception ex)
            {
                // An exception here also leaves the rows inserted so far and skips the rest of the
                // rows.
                functionReturnValue = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (dtbl != null)
            {
                dtbl.Clear();
                dtbl.Dispose();
                dtbl = null;
            }
            if (functionReturnValue.Length > 0)
            {
                functionReturnValue = functionReturnValue + "\r\nRoutine=" +
                    System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "."
                    + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            // The result carries this method's Routine line, and CloneADisplayTable and CloneAForm
            // add their own lines on top.
            return functionReturnValue;
        }


        #endregion


    }
}

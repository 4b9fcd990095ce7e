/*
 * Reads configuration rows for variables, tags and models from the configuration database,
 * fetching only the columns whose server change stamps are newer than the caller's per-column
 * stamps. Each method compares the caller's TimeStamp array against AOLSystemHelper's stored
 * configuration stamps and sets one flag per column. It then builds a SELECT column list from
 * those flags, picks an ORDER BY clause, and runs the query through SQLDBUtils.GetCliRS while
 * holding m_cnCfgDBSQLLockObject. On success, the stamps of the flagged columns are moved forward.
 * Every method returns an empty string on success, otherwise a message with the routine name
 * appended.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Data;
using System.Diagnostics;
using AOLUtils;
using AOLServiceDLL;
using System.Data.SqlClient;
using AOLLocalization.Properties;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        #region  process configuration
        
        /// <summary>
        /// Builds the variable (output tag) table for the caller. It loads the model list first,
        /// then flags the changed Variables columns, then queries only those columns in the order
        /// chosen by iOrder. TimeStamp must hold at least 17 entries: 0 is rows added, 1 is rows
        /// deleted, and 2 to 16 are the individual columns. ModelTS is passed through to
        /// GetModelList. When nothing needs sending, rs can come back null with an empty message.
        /// </summary>
        private static string GetOutputTag(string sPw, Boolean HasOrder, short iOrder, ref double[] TimeStamp, out DataTable rs, 
            ref double[] ModelTS, out DataTable rsModels)
        {
            string sMsg = "";           //error message will be sent back
            string strTableSQL = "";    //SQL command for full table
            double TempTS;              //temporary time stamp
            Boolean DBDataChged, HasModels;
            Boolean[] chgHeadCol = new Boolean[17];  //changed column header flags
            // Out parameters must be assigned before any return, so both tables start as null. An
            // early exit through errHandle therefore always hands back null tables, never stale
            // ones.
            rs = null;
            rsModels = null;
            try
            {         
                //release memory before assign to a new value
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

                //first get Model list with primary keys (MIDs) sorted from the client request
                sMsg = GetModelList(sPw, out rsModels, ref ModelTS);
                // A failure from GetModelList skips the whole Variables query and leaves TimeStamp
                // unchanged. That way the next call repeats the same comparison.
                if (sMsg != "") goto errHandle;
                // A null model table from GetModelList is what later rules out the MID fast path
                // in the no-change check.
                if (rsModels == null)
                    HasModels = false;
                else HasModels = true;

                // Both sides are plain doubles. A caller stamp of 0 is below any positive server
                // stamp, so a first call always sets this flag and pulls every column.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                {
                    chgHeadCol[0] = true;      //there is new Variable added or no server records gotten
                }
                // A deletion flag adds no column of its own. It only marks the data as changed, so
                // the query still runs and returns at least the VarID key list for the rows that
                // remain.
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                {
                    chgHeadCol[1] = true;       //there is new Variable deleted
                }
                // Once rows are added, the new rows need every field, so all per-column flags 2 to
                // 16 are forced on. The individual stamp checks are then skipped.
                if (chgHeadCol[0])  //new row is added, get all fields
                    for (int i = 2; i < 17; i++)
                        chgHeadCol[i] = true;
                else  //check each field
                {
                    // A Name change also flags index 16, the MID column. The result then carries
                    // MID alongside Name whenever names change.
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                    {
                        chgHeadCol[2] = true;
                        chgHeadCol[16] = true;
                    }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_TargetTag"))) 
                        chgHeadCol[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsValue"))) 
                        chgHeadCol[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_FullCaseOutTag"))) 
                        chgHeadCol[5] = true;
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ShadowPrice"))) 
                        chgHeadCol[6] = true;
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ActiveConstraint"))) 
                        chgHeadCol[7] = true;
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_RTOResultsMove"))) 
                        chgHeadCol[8] = true;
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementFlag"))) 
                        chgHeadCol[9] = true;
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementMove"))) 
                        chgHeadCol[10] = true;
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ImplementTarget"))) 
                        chgHeadCol[11] = true;
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlLastUpdateTime1"))) 
                        chgHeadCol[12] = true;
                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_CtrlLastUpdateTime2"))) 
                        chgHeadCol[13] = true;
                    if (TimeStamp[14] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_DMCPUpdateFlag"))) 
                        chgHeadCol[14] = true;
                    if (TimeStamp[15] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType"))) 
                        chgHeadCol[15] = true;
                    if (TimeStamp[16] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID"))) 
                        chgHeadCol[16] = true;
                }
                // DBDataChged becomes true as soon as any of the 17 flags is set, including the
                // add and delete flags.
                DBDataChged = false;
               
                for (int i = 0; i < 17; i++)
                {
                    if (chgHeadCol[i])
                    {
                        DBDataChged = true;
                        break;
                    }
                }
                // The query is skipped only when a sort order was supplied and nothing changed.
                // Even then it still runs if no model table came back or the order is not MID. For
                // example, HasOrder true, no flags set, models present and iOrder equal to the MID
                // index means an empty message and a null rs.
                if (HasOrder && DBDataChged==false)
                {
                    if (!HasModels || iOrder != AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        goto errHandle;
                    }
                }

      
                // VarID is always selected, so even a query with no flagged columns returns the
                // row keys. Each flagged column brings its UserEntered partner except
                // VariableType, which is selected alone.
                strTableSQL = "SELECT VarID";
                if (chgHeadCol[2])
                    strTableSQL += ", Name, NameUserEntered";
                if (chgHeadCol[3])
                    strTableSQL += ", TargetTag, TargetTagUserEntered";
                if (chgHeadCol[4])
                    strTableSQL += ", RTOResultsValue, RTOResultsValueUserEntered";
                if (chgHeadCol[5])
                    strTableSQL += ", FullCaseOutTag, FullCaseOutTagUserEntered";
                if (chgHeadCol[6])
                    strTableSQL += ", ShadowPrice, ShadowPriceUserEntered";
                if (chgHeadCol[7])
                    strTableSQL += ", ActiveConstraint, ActiveConstraintUserEntered";
                if (chgHeadCol[8])
                    strTableSQL += ", RTOResultsMove, RTOResultsMoveUserEntered";
                if (chgHeadCol[9])
                    strTableSQL += ", ImplementFlag, ImplementFlagUserEntered";
                if (chgHeadCol[10])
                    strTableSQL += ", ImplementMove, ImplementMoveUserEntered";
                if (chgHeadCol[11])
                    strTableSQL += ", ImplementTarget, ImplementTargetUserEntered";
                if (chgHeadCol[12])
                    strTableSQL += ", CtrlLastUpdateTime1, CtrlLastUpdateTime1UserEntered";
                if (chgHeadCol[13])
                    strTableSQL += ", CtrlLastUpdateTime2, CtrlLastUpdateTime2UserEntered";
                if (chgHeadCol[14])
                    strTableSQL += ", DMCPUpdateFlag, DMCPUpdateFlagUserEntered";
                if (chgHeadCol[15])
                    strTableSQL += ", VariableType";
                // Under MID ordering the query joins Models, which also has an MID column. The
                // column must then be written as Variables.MID to avoid an ambiguous reference.
                if (chgHeadCol[16])
                {
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                        strTableSQL += ", Variables.MID";
                    else
                        strTableSQL += ", MID";
                }

                // Each supported sort index maps to one ORDER BY clause over Variables.
                // VariableType has no branch, so a sort index for it falls through to the
                // unknown-order error.
                string strMidCond;
                if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                {
                    strMidCond = " FROM Variables ORDER BY VarID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                {
                    strMidCond = " FROM Variables ORDER BY Name";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "TargetTag"))
                {
                    strMidCond = " FROM Variables ORDER BY TargetTag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsValue"))
                {
                    strMidCond = " FROM Variables ORDER BY RTOResultsValue";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "FullCaseOutTag"))
                {
                    strMidCond = " FROM Variables ORDER BY FullCaseOutTag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ShadowPrice"))
                {
                    strMidCond = " FROM Variables ORDER BY ShadowPrice";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ActiveConstraint"))
                {
                    strMidCond = " FROM Variables ORDER BY ActiveConstraint";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "RTOResultsMove"))
                {
                    strMidCond = " FROM Variables ORDER BY RTOResultsMove";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementFlag"))
                {
                    strMidCond = " FROM Variables ORDER BY ImplementFlag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementMove"))
                {
                    strMidCond = " FROM Variables ORDER BY ImplementMove";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ImplementTarget"))
                {
                    strMidCond = " FROM Variables ORDER BY ImplementTarget";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlLastUpdateTime1"))
                {
                    strMidCond = " FROM Variables ORDER BY CtrlLastUpdateTime1";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "CtrlLastUpdateTime2"))
                {
                    strMidCond = " FROM Variables ORDER BY CtrlLastUpdateTime2";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "DMCPUpdateFlag"))
                {
                    strMidCond = " FROM Variables ORDER BY DMCPUpdateFlag";
                }
                else if (iOrder ==AOLSystemHelper.GetOrderIndex("Variables", "MID")) //need to follow sorting of rsModels
                {
                    // The join orders variables by model name and then by variable name. This
                    // lines the rows up with the model-sorted rsModels list the caller also
                    // receives. Variables whose MID has no matching Models row are dropped by the
                    // inner join.
                    strMidCond = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                }
                else
                {
                    // An unrecognised sort index returns a localized error before any query runs,
                    // so TimeStamp keeps its old values.
                    sMsg = Resources.UnknownSortingOrder;
                    goto errHandle;
                }
                strTableSQL += strMidCond;
                // The new stamp is taken before the query runs, not after. A change saved while
                // the query is in flight gets a server stamp later than TempTS, so the next call
                // still sees it as newer.
                TempTS = DateTime.Now.ToOADate();
                // All configuration-database reads in the class share this lock, so only one query
                // at a time goes through the connection from GetCfgDBCn.
                lock(m_cnCfgDBSQLLockObject)
                {
                    sMsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), strTableSQL, out rs);
                }
                // If the query reports an error, the code jumps past the stamp update. The
                // caller's stamps stay old, and the next call asks for the same columns again.
                if (sMsg != "") goto errHandle;
                 //assign new timestamp or time t     
                for(int i =0; i < 17; i++)
                {
                    // Only the flagged entries advance. For example, if only flag 3 (TargetTag)
                    // was set, TimeStamp[3] becomes TempTS and the other 16 entries keep their
                    // earlier values.
                    if (chgHeadCol[i]) TimeStamp[i] = TempTS;
                }
            }
            catch (Exception exc)
            {
                // An exception is turned into a message with its stack trace instead of being
                // rethrown. It then flows through the same routine-name suffix as the other
                // errors.
                sMsg = exc.Message + "\r\n" + exc.StackTrace;
            }
            errHandle:
            if (sMsg.Length > 0) sMsg += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            return sMsg;
        }

        /// <summary>
        /// Fetches the Tags table columns used for CIM-IO device display, using the same
        /// change-stamp scheme over six entries. Entry 0 is tags added, 1 is tags deleted, and 2 to
        /// 5 are TagName, CIMIODevice, TagType and OutPutToIMD. The rows can be sorted only by TID,
        /// TagName or CIMIODevice.
        /// </summary>
        private static string GetCimIODevice(string sPw, Boolean HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
        {
            string sMsg = "";           //error message will be sent back
            string strCmd;              //SQL command string
            string strTableSQL = "";    //SQL command for full table
            double TempTS;              //temporary time stamp
            Boolean DBDataChged;
            Boolean[] chgHeadCol = new Boolean[6];  //changed column header flags
            // Assigned up front so that every exit path, including the unknown-order error,
            // returns a null table.
            rsTags = null;
            try
            {
                //release memory before assign to a new value
                if (rsTags != null)
                {
                    rsTags.Clear();
                    rsTags.Dispose();
                    rsTags = null;
                }
               
                // A caller stamp older than the server's tag-added stamp means new tag rows exist.
                // A first call with zeros lands here as well.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
                {
                    chgHeadCol[0] = true;      //there is new tag added or no server records gotten
                }
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
                {
                    chgHeadCol[1] = true;       //there is new tag deleted
                }
                // An added tag needs every field, so flags 2 to 5 are all forced on and the
                // per-column checks are skipped.
                if (chgHeadCol[0])  //new row is added, get all fields
                    for (int i = 2; i < 6; i++)
                        chgHeadCol[i] = true;
                else  //check each field
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
                        chgHeadCol[2] = true;
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_CIMIODevice"))) 
                        chgHeadCol[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType"))) 
                        chgHeadCol[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_OutPutToIMD"))) 
                        chgHeadCol[5] = true;
                }
             
                DBDataChged = false;
                for (int i = 0; i < 6; i++)
                {
                    if (chgHeadCol[i])
                    {
                        DBDataChged = true;
                        break;
                    }
                }
                // Unlike GetOutputTag, there is no model condition here. With a sort order
                // supplied and no flag set, the method returns an empty message and a null rsTags.
                if (HasOrder && DBDataChged==false)
                    goto errHandle;
        
                // TID is always selected as the row key. Each flagged column is paired with its
                // UserEntered companion, so a delete-only change returns just the TID list.
                strTableSQL = "SELECT TID";
                if (chgHeadCol[2])
                    strTableSQL += ", TagName, TagNameUserEntered";
                if (chgHeadCol[3])
                    strTableSQL += ", CIMIODevice, CIMIODeviceUserEntered";
                if (chgHeadCol[4])
                    strTableSQL += ", TagType, TagTypeUserEntered";
                if (chgHeadCol[5])
                    strTableSQL += ", OutPutToIMD, OutPutToIMDUserEntered";

                // TagType and OutPutToIMD are not accepted as sort keys. Any index other than TID,
                // TagName or CIMIODevice reaches the error branch.
                if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
                {
                    strCmd = " FROM Tags ORDER BY TID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
                {
                    strCmd = " FROM Tags ORDER BY TagName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "CIMIODevice"))
                {
                    strCmd = " FROM Tags ORDER BY CIMIODevice";
                }
                else
                {
                    sMsg = Resources.UnknownSortingOrder;
                    goto errHandle;
                }
                strTableSQL += strCmd;
                // Captured before the locked query so that edits made during the read are still
                // seen as newer on the next call.
                TempTS = DateTime.Now.ToOADate();
                lock(m_cnCfgDBSQLLockObject)
                {
                    sMsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), strTableSQL, out rsTags);
                }
                // On error the flags are discarded and the caller's stamps are left as they were.
                if (sMsg != "") goto errHandle;

                //assign new timestamp or time t                
                for (int i = 0; i < 6; i++)
                {
                    // For example, a TagName-only change advances TimeStamp[2] alone. The add and
                    // delete stamps at 0 and 1 move only when their own flags were set.
                    if (chgHeadCol[i]) TimeStamp[i] = TempTS;
                }
            }
            catch (Exception exc)
            {
                sMsg = exc.Message + "\r\n" + exc.StackTrace;
            }
            errHandle:
            if (sMsg.Length > 0) sMsg += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            return sMsg;
        }

        /// <summary>
        /// Fetches the Models table columns whose change stamps are newer than the caller's, always
        /// sorted by ModelName. TimeStamp needs at least 14 entries: 0 is models added, 1 is models
        /// deleted, and 2 to 13 are the model fields. There is no HasOrder or iOrder here, so the
        /// query is skipped whenever no flag is set.
        /// </summary>
        private static string GetModelTagLink(string sPw, out DataTable rs, ref double[] TimeStamp)
        {
            string sMsg = "";           //error message will be sent back
            string strTableSQL = "";    //SQL command for full table
            double TempTS;              //temporary time stamp
            Boolean DBDataChged;
            Boolean[] chgHeadCol = new Boolean[14];  //changed column header flags
            rs = null;
            try
            {
                //release memory before assign to a new value
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
            
                // A newer model-added stamp on the server means the caller lacks some rows, which
                // triggers a full-column fetch below.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Added")))
                {
                    chgHeadCol[0] = true;      //there is new model added 
                }
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Model_Deleted")))
                {
                    chgHeadCol[1] = true;       //there is new model deleted
                }
                // With new models, all field flags from 2 up are set, so the new rows come back
                // complete.
                if (chgHeadCol[0])  //new row is added, get all fields
                    for (int i = 2; i < 14; i++)
                        chgHeadCol[i] = true;
                else  //check each field
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ModelName")))
                        chgHeadCol[2] = true;
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_WatchDog"))) 
                        chgHeadCol[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_APRunType"))) 
                        chgHeadCol[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ACMRunType"))) 
                        chgHeadCol[5] = true;
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ObjectToRun"))) 
                        chgHeadCol[6] = true;
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_PreRunCondition"))) 
                        chgHeadCol[8] = true;
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_NumConsecutiveSuccRuns"))) 
                        chgHeadCol[9] = true;
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_DateOfLastSuccessfulRun"))) 
                        chgHeadCol[10] = true;
                    if (TimeStamp[11] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_TimeOfLastSuccessfulRun"))) 
                        chgHeadCol[11] = true;
                    if (TimeStamp[12] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_TagToResetAfterSuccRun"))) 
                        chgHeadCol[12] = true;
                    if (TimeStamp[13] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Models_ModelRunStatus"))) 
                        chgHeadCol[13] = true;
                }
         
                DBDataChged = false;
                for (int i = 0; i < 14; i++)
                {
                    if (chgHeadCol[i])
                    {
                        DBDataChged = true;
                        break;
                    }
                }
                // When nothing has changed, the method returns an empty message and a null rs. The
                // caller keeps whatever model data it already holds.
                if (DBDataChged==false)
                    goto errHandle;

                // MID is always selected. Without any field flags, for example after a delete
                // only, the result is just the list of remaining MIDs in ModelName order.
                strTableSQL = "SELECT MID";
                if (chgHeadCol[2])
                    strTableSQL += ", ModelName, ModelNameUserEntered";
                if (chgHeadCol[3])
                    strTableSQL += ", WatchDog, WatchDogUserEntered";
                if (chgHeadCol[4])
                    strTableSQL += ", APRunType, APRunTypeUserEntered";
                if (chgHeadCol[5])
                    strTableSQL += ", ACMRunType, ACMRunTypeUserEntered";
                if (chgHeadCol[6])
                    strTableSQL += ", ObjectToRun, ObjectToRunUserEntered";                
                if (chgHeadCol[8])
                    strTableSQL += ", PreRunCondition, PreRunConditionUserEntered";
                if (chgHeadCol[9])
                    strTableSQL += ", NumConsecutiveSuccRuns, NumConsecutiveSuccRunsUserEntered";
                if (chgHeadCol[10])
                    strTableSQL += ", DateOfLastSuccessfulRun, DateOfLastSuccessfulRunUserEntered";
                if (chgHeadCol[11])
                    strTableSQL += ", TimeOfLastSuccessfulRun, TimeOfLastSuccessfulRunUserEntered";
                if (chgHeadCol[12])
                    strTableSQL += ", TagToResetAfterSuccRun, TagToResetAfterSuccRunUserEntered";
                if (chgHeadCol[13])
                    strTableSQL += ", ModelRunStatus, ModelRunStatusUserEntered";
                // The ordering is fixed to ModelName. This matches the ModelName, Name ordering
                // GetOutputTag uses when it joins Variables to Models.
                strTableSQL += " FROM Models ORDER BY ModelName";

                // The stamp is taken before the query, so a model edit committed during the read
                // still compares as newer next time.
                TempTS = DateTime.Now.ToOADate();
                lock(m_cnCfgDBSQLLockObject)
                {
                    sMsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), strTableSQL, out rs);
                }
                if (sMsg != "") goto errHandle;

                //assign new timestamp or time t
                for (int i = 0; i < 14; i++)
                {
                    // Stamps advance only after a successful query, and only for the flags that
                    // were set.
                    if (chgHeadCol[i]) TimeStamp[i] = TempTS;
                }
            }
            catch (Exception exc)
            {
                // Exceptions become a message string, so this routine never throws to its caller
                // and the stamps stay unchanged on failure.
                sMsg = exc.Message + "\r\n" + exc.StackTrace;
            }
        errHandle:
            if (sMsg.Length > 0) sMsg += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            return sMsg;
        }
        
        /// <summary>
        /// Fetches the Tags table columns that link tags to model parameters and case inputs and
        /// outputs, using 11 stamp entries. Entry 0 is tags added, 1 is tags deleted, and 2 to 10
        /// are the tag and parameter columns. It shares the tag added and deleted stamps with
        /// GetCimIODevice, but each caller passes its own TimeStamp array, so the two views advance
        /// on their own.
        /// </summary>
        private static string GetTagParamLink(string sPw, Boolean HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rsTags)
        {
            string sMsg = "";           //error message will be sent back
            string strCmd;              //SQL command string
            string strTableSQL = "";    //SQL command for full table
            double TempTS;              //temporary time stamp
            Boolean DBDataChged;
            Boolean[] chgHeadCol = new Boolean[11];  //changed column header flags
            // Set to null first, so the unknown-order and no-change exits return no table.
            rsTags = null;
            try
            {
                //release memory before assign to a new value
                if (rsTags != null)
                {
                    rsTags.Clear();
                    rsTags.Dispose();
                    rsTags = null;
                }
              
                // Each method compares against the same server stamp for added tags. A caller that
                // has just refreshed the device view still needs its own stamp here to be older
                // before this view reloads.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
                {
                    chgHeadCol[0] = true;      //there is new tag added or no server records gotten
                }
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
                {
                    chgHeadCol[1] = true;       //there is new tag deleted
                }
                // A new tag row requires all nine field columns, so flags 2 to 10 are forced on.
                if (chgHeadCol[0])  //new row is added, get all fields
                    for (int i = 2; i < 11; i++)
                        chgHeadCol[i] = true;
                else  //check each field
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
                        chgHeadCol[2] = true;
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_CIMIODevice"))) 
                        chgHeadCol[3] = true;
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_ParameterName"))) 
                        chgHeadCol[4] = true;
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_InputBeforeCase1"))) 
                        chgHeadCol[5] = true;
                    if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_OutputAfterCase1"))) 
                        chgHeadCol[6] = true;
                    if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_InputBeforeCase2"))) 
                        chgHeadCol[7] = true;
                    if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_OutputAfterCase2"))) 
                        chgHeadCol[8] = true;
                    if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_OutputAfterFullCase"))) 
                        chgHeadCol[9] = true;
                    // TagType sits at index 10 here, while GetCimIODevice keeps it at index 4. The
                    // index layout belongs to each method's own TimeStamp array.
                    if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType"))) 
                        chgHeadCol[10] = true;
                }
           
                DBDataChged = false;
                for (int i = 0; i < 11; i++)
                {
                    if (chgHeadCol[i])
                    {
                        DBDataChged = true;
                        break;
                    }
                }
                // With a sort order requested and no changes, the query is skipped. Without
                // HasOrder, the query runs even when every flag is false, returning only TIDs.
                if (HasOrder && DBDataChged==false)
                    goto errHandle;
           
                // TID is always the first column. Each flagged field adds itself and its
                // UserEntered column, so the width of the result depends on which stamps were
                // stale.
                strTableSQL = "SELECT TID";
                if (chgHeadCol[2])
                    strTableSQL += ", TagName, TagNameUserEntered";
                if (chgHeadCol[3])
                    strTableSQL += ", CIMIODevice, CIMIODeviceUserEntered";
                if (chgHeadCol[4])
                    strTableSQL += ", ParameterName, ParameterNameUserEntered";
                if (chgHeadCol[5])
                    strTableSQL += ", InputBeforeCase1, InputBeforeCase1UserEntered";
                if (chgHeadCol[6])
                    strTableSQL += ", OutputAfterCase1, OutputAfterCase1UserEntered";
                if (chgHeadCol[7])
                    strTableSQL += ", InputBeforeCase2, InputBeforeCase2UserEntered";
                if (chgHeadCol[8])
                    strTableSQL += ", OutputAfterCase2, OutputAfterCase2UserEntered";
                if (chgHeadCol[9])
                    strTableSQL += ", OutputAfterFullCase, OutputAfterFullCaseUserEntered";
                if (chgHeadCol[10])
                    strTableSQL += ", TagType, TagTypeUserEntered";

                // Nine sort keys are accepted. TagType has a flag and a column but no ORDER BY
                // branch.
                if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
                {
                    strCmd = " FROM Tags ORDER BY TID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
                {
                    strCmd = " FROM Tags ORDER BY TagName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "CIMIODevice"))
                {
                    strCmd = " FROM Tags ORDER BY CIMIODevice";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "ParameterName"))
                {
                    strCmd = " FROM Tags ORDER BY ParameterName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "InputBeforeCase1"))
                {
                    strCmd = " FROM Tags ORDER BY InputBeforeCase1";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "OutputAfterCase1"))
                {
                    strCmd = " FROM Tags ORDER BY OutputAfterCase1";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "InputBeforeCase2"))
                {
                    strCmd = " FROM Tags ORDER BY InputBeforeCase2";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "OutputAfterCase2"))
                {
                    strCmd = " FROM Tags ORDER BY OutputAfterCase2";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "OutputAfterFullCase"))
                {
                    strCmd = " FROM Tags ORDER BY OutputAfterFullCase";
                }
                else
                {
                    // Any other sort index returns the localized unknown-order message without
                    // touching the database or the stamps.
                    sMsg = Resources.UnknownSortingOrder;
                    goto errHandle;
                }
                strTableSQL += strCmd;
                // Taken before the query for the same reason as in the other methods: changes
                // landing mid-query stay newer than the stored stamp.
                TempTS = DateTime.Now.ToOADate();
                lock(m_cnCfgDBSQLLockObject)
                {
                    sMsg = SQLDBUtils.GetCliRS(GetCfgDBCn(), strTableSQL, out rsTags);
                }
                if (sMsg != "") goto errHandle;
               //assign new timestamp or time t                
                for (int i = 0; i < 11; i++)
                {
                    // For example, if flags 5 and 6 were set for the case 1 input and output
                    // columns, only TimeStamp[5] and TimeStamp[6] take TempTS.
                    if (chgHeadCol[i]) TimeStamp[i] = TempTS;
                }
            }
            catch (Exception exc)
            {
                // The message carries the exception text and stack trace. The routine suffix is
                // then added below.
                sMsg = exc.Message + "\r\n" + exc.StackTrace;
            }
            errHandle:
            if (sMsg.Length > 0) sMsg += "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            // The return is empty on success, including the skipped-query case, and otherwise an
            // error text ending with this routine's name.
            return sMsg;
        }

        #endregion
    }
}

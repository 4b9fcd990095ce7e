/*
 * Builds plain-text configuration reports from the configuration database, and works out which
 * Tags columns must be re-read after the configuration changes. Each report routine runs several
 * SELECTs through GetCliRS while holding m_cnCfgDBSQLLockObject. It then checks each Variables row
 * against up to 30 tag-link columns, kept by name in a 1-based array, and passes the text to
 * SaveAppSettings for a fixed file under ProjectTopDir. Last, it reads that file back into
 * sFileContent. GetAvgSSDLimit compares the caller's stored timestamps with the configuration
 * timestamps, selects from Tags only the columns that changed, and stamps the refreshed slots with
 * the read time. The report routines and GetAvgSSDLimit return "" on success, or the exception
 * text and stack trace with a "Routine=" suffix; GetTagNameFromDic throws instead.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using APSERVERDLLLib;
using System.Data.Sql;
using System.Data.SqlClient;
using AOLUtils;
using AOLServiceDLL;
using AOLLocalization;
using Microsoft.VisualBasic;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {
        //---------------------------------------------------
        // Name: GetAvgSSDLimit
        // Parameters:
        //             ByVal sPw As String          ' AOL user password
        // Descriptions:
        //             Get the average ssd limit, and must re-read ssd limit when the
        //             Average Period or SSTimeSpan is modfied, or tag of average ssd limit is added,
        //             or tag of average ssd limit type is modified.
        // Returns: Error message, or "".
        //---------------------------------------------------
        private static String GetAvgSSDLimit(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rs)
        {
            // The return value doubles as the error channel: "" means success, and each later step
            // runs only while it stays empty, so the first failure skips both the query and the
            // timestamp update.
            String functionReturnValue = "";

            string sSQL = string.Empty;
            string sOrder = string.Empty;

            double nClock = 0;

            // One flag per refresh reason, indexed 0 to 8: 0 is tag added, 1 is tag deleted, and 2
            // to 8 are the TagName, Description, LowLimit, UpperLimit, AveragePeriod, SSTimeSpan
            // and TagType columns. A set flag adds its column to the SELECT (flags 2 to 8 only)
            // and marks the TimeStamp slot with the same index to be restamped.
            bool[] bIsChanged = new bool[9];

            // rs is an out parameter, so it must be assigned before any return; it stays null on
            // every path that leaves before the query runs.
            rs = null;

            try
            {
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }

                //-----------------------------------------------
                // Determine if query table need to be refreshed
                //-----------------------------------------------
                if (TimeStamp[(int)eAOLTimestampField.tsTag_Added] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
                {
                    // The caller's stored stamp is older than the configuration's "Tag_Added"
                    // stamp, so tags were added after the caller last read; for example, a stored
                    // 45000.1 against a configuration value of 45000.2 sets this flag.
                    bIsChanged[0] = true;
                }

                if (TimeStamp[(int)eAOLTimestampField.tsTag_Deleted] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
                {
                    // A deleted tag sets flag 1 only: it adds no column to the SELECT, but it
                    // still forces a query and has slot 1 restamped.
                    bIsChanged[1] = true;
                }

                // An added tag leaves every column of the new row unknown to the caller, so flags
                // 2 to 8 are all forced on and the per-column stamp checks are skipped.
                if (bIsChanged[0])
                {
                    for (int i = 2; i < 9; i++)
                    {
                        bIsChanged[i] = true;
                    }
                }
                else
                {
                    // With no added tags, each column is checked against its own configuration
                    // stamp, so only the modified columns are selected.
                    if (TimeStamp[(int)eAOLTimestampField.tsTags_TagName] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
                    {
                        bIsChanged[2] = true;
                    }

                    if (TimeStamp[(int)eAOLTimestampField.tsTags_Description] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tags_Description")))
                    {
                        bIsChanged[3] = true;
                    }

                    if (TimeStamp[(int)eAOLTimestampField.tsTags_LowLimit] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tags_LowLimit")))
                    {
                        bIsChanged[4] = true;
                    }

                    if (TimeStamp[(int)eAOLTimestampField.tsTags_UpperLimit] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tags_UpperLimit")))
                    {
                        bIsChanged[5] = true;
                    }

                    if (TimeStamp[(int)eAOLTimestampField.tsTags_AveragePeriod] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tags_AveragePeriod")))
                    {
                        bIsChanged[6] = true;
                    }

                    if (TimeStamp[(int)eAOLTimestampField.tsTags_SSTimeSpan] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSTimeSpan")))
                    {
                        bIsChanged[7] = true;
                    }

                    if (TimeStamp[(int)eAOLTimestampField.tsTags_TagType] < AOLUtils.AOLSystemHelper.GetCfgTimeStampByIndex(AOLUtils.AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType")))
                    {
                        bIsChanged[8] = true;
                    }
                }

                // bHasChange stays true only when all nine flags are clear; the loop sets it to
                // false at the first flag that is set.
                bool bHasChange = true;
                for (int sd = 0; sd < 9; sd++)
                {
                    if (bIsChanged[sd])
                    {
                        bHasChange = false;
                        break;
                    }
                }

                // With HasOrder set and nothing changed, the method returns "" at once, leaving rs
                // null and every timestamp untouched. With HasOrder false the query runs even when
                // nothing changed, and then selects TID alone.
                if (HasOrder && bHasChange)
                {
                    return functionReturnValue;
                }

                // TID is always selected, and changed columns follow in a fixed order; for
                // example, flags 3 and 6 give "SELECT TID, Description, AveragePeriod".
                sSQL = "SELECT TID";
                if (bIsChanged[2]) { sSQL += ", TagName"; }
                if (bIsChanged[3]) { sSQL += ", Description"; }
                if (bIsChanged[4]) { sSQL += ", LowLimit"; }
                if (bIsChanged[5]) { sSQL += ", UpperLimit"; }
                if (bIsChanged[6]) { sSQL += ", AveragePeriod"; }
                if (bIsChanged[7]) { sSQL += ", SSTimeSpan"; }
                if (bIsChanged[8]) { sSQL += ", TagType"; }

                // iOrder is compared with the order index registered for each Tags column, and
                // only seven sort columns are accepted. An index for TagType, or any other value,
                // falls to the else branch.
                if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "TID")) { sOrder = " FROM Tags ORDER BY TID"; }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "TagName")) { sOrder = " FROM Tags ORDER BY TagName"; }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "Description")) { sOrder = " FROM Tags ORDER BY Description"; }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "LowLimit")) { sOrder = " FROM Tags ORDER BY LowLimit"; }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "UpperLimit")) { sOrder = " FROM Tags ORDER BY UpperLimit"; }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "AveragePeriod")) { sOrder = " FROM Tags ORDER BY AveragePeriod"; }
                else if (iOrder == AOLUtils.AOLSystemHelper.GetOrderIndex("Tags", "SSTimeSpan")) { sOrder = " FROM Tags ORDER BY SSTimeSpan"; }
                else
                {
                    // The localized UnknownSortingOrder text becomes the error, so no query runs
                    // and no timestamp changes.
                    functionReturnValue = AOLLocalization.Properties.Resources.UnknownSortingOrder;
                }

                if (functionReturnValue == "")
                {
                    sSQL += sOrder;

                    // The read time is taken before the query, as an OLE Automation date held in a
                    // double, so the stamp written below never postdates the data actually read.
                    nClock = DateTime.Now.ToOADate();
                    // Every configuration-database query in this class runs under
                    // m_cnCfgDBSQLLockObject, so only one thread at a time uses the connection
                    // returned by GetCfgDBCn.
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        // GetCliRS fills rs with the result table and returns "" on success or an
                        // error text, which then blocks the timestamp update below.
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), sSQL, out rs);
                    }

                    if (functionReturnValue == "")
                    {
                        // Only slots whose flag is set are restamped, and the flag index is used
                        // directly as the TimeStamp index. Slots that were not refreshed keep
                        // their older value.
                        for (int i = 0; i < 9; i++)
                        {
                            if (bIsChanged[i])
                            {
                                TimeStamp[i] = nClock;
                            }
                        }
                    }
                }
            }
            catch (Exception eCS)
            {
                // Exceptions are not propagated; they are turned into the returned message, and rs
                // is then released below.
                functionReturnValue = eCS.Message + "\r\n" + eCS.StackTrace;
            }

            // On any failure a partly filled table is cleared, disposed and set to null, so rs is
            // non-null only when the method succeeds.
            if (functionReturnValue != "" && rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }

            // The suffix appends the reflected class name and the method's signature text, so the
            // message identifies where it came from when passed up through several callers.
            if (functionReturnValue.Length > 0) { functionReturnValue += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return functionReturnValue;
        }

        // ------------------------------------------
        // Produce X variable connection report
        // ------------------------------------------
        public static string RpAllXLk(ref string sFName, out string sFileContent, out int ostat)
        {
            // Writes xlink.rpt. For each Variables row with at least one resolvable tag link, it
            // lists the names of the tags in that row's link columns, then prints a count of the
            // variables listed.
            string functionReturnValue = "";
            // Each constant is a Variables column name. DEL_BLANK marks slot 10 as having no
            // column, and the loop prints that slot as blanks without reading the row.
            const string DEL_SOURCETAG = "SourceTag";
            const string DEL_TARGETTAG = "TargetTag";
            const string DEL_RTORESULTSVALUE = "RTOResultsValue";
            const string DEL_FULLCASEOUTTAG = "FullCaseOutTag";
            const string DEL_BOUNDSLOWER1TAG = "BoundsLower1Tag";
            const string DEL_BOUNDSLOWER2TAG = "BoundsLower2Tag";
            const string DEL_BOUNDSUPPER1TAG = "BoundsUpper1Tag";
            const string DEL_BOUNDSUPPER2TAG = "BoundsUpper2Tag";
            const string DEL_STEP = "Step";
            const string DEL_BLANK = "";
            const string DEL_SHADOWPRICE = "ShadowPrice";
            const string DEL_ACTIVECONSTRAINT = "ActiveConstraint";
            const string DEL_RTORESULTSMOVE = "RTOResultsMove";
            const string DEL_SETPOINT = "SetPoint";
            const string DEL_DMCHIGH = "DMCHigh";
            const string DEL_DMCLOW = "DMCLow";
            const string DEL_OPTDV = "OptDV";
            const string DEL_CTRLDV1 = "CtrlDV1";
            const string DEL_CTRLDV2 = "CtrlDV2";
            const string DEL_CTRLDV3 = "CtrlDV3";
            const string DEL_IMPLEMENTFLAG = "ImplementFlag";
            const string DEL_IMPLEMENTMOVE = "ImplementMove";
            const string DEL_IMPLEMENTTARGET = "ImplementTarget";
            const string DEL_STARTPOSITION = "StartPosition";
            const string DEL_CTRLLASTRUNTIME1 = "CtrlLastRunTime1";
            const string DEL_CTRLLASTRUNTIME2 = "CtrlLastRunTime2";
            const string DEL_CTRLLASTUPDATETIME1 = "CtrlLastUpdateTime1";
            const string DEL_CTRLLASTUPDATETIME2 = "CtrlLastUpdateTime2";
            const string DEL_DMCPUPDATEFLAG = "DMCPUpdateFlag";
            const string DEL_ALTSOURCETAG = "AltSourceTag";
            // Width of each tag name in a report line; unlinked and blank slots are filled with
            // this many spaces so the columns stay aligned.
            const int LNSTID = 35;
            // Only slots 1 to 30 are used, and slot 0 is never read. aHeading holds the formatted
            // text for the current variable and is overwritten slot by slot for each row.
            string[] aDelField = new string[31];
            string[] aHeading = new string[31];
            string sCfgFile = string.Empty;

            string sRecordName = string.Empty;

            int iTotalLinked;
            int iIdef, iTarg;
            string sTemp = string.Empty;
            bool bYes;
            DataTable rsVariable = null;
            DataTable rsTags = null;
            DataTable rsModel = null;
            Dictionary<string, string> dicModel = null;
            Dictionary<string, string> dicTags = null;
            StringBuilder sb = new StringBuilder();

            // ostat is set to 0 and not changed afterwards here; errors reach the caller only
            // through the return value.
            ostat = 0;

            try
            {
                // The array index fixes where each column appears in the printed layout below, so
                // reordering these assignments moves values between labels.
                aDelField[1] = DEL_SOURCETAG;
                aDelField[2] = DEL_TARGETTAG;
                aDelField[3] = DEL_RTORESULTSVALUE;
                aDelField[4] = DEL_FULLCASEOUTTAG;
                aDelField[5] = DEL_BOUNDSLOWER1TAG;
                aDelField[6] = DEL_BOUNDSLOWER2TAG;
                aDelField[7] = DEL_BOUNDSUPPER1TAG;
                aDelField[8] = DEL_BOUNDSUPPER2TAG;
                aDelField[9] = DEL_STEP;
                aDelField[10] = DEL_BLANK;
                aDelField[11] = DEL_SHADOWPRICE;
                aDelField[12] = DEL_ACTIVECONSTRAINT;
                aDelField[13] = DEL_RTORESULTSMOVE;
                aDelField[14] = DEL_SETPOINT;
                aDelField[15] = DEL_DMCHIGH;
                aDelField[16] = DEL_DMCLOW;
                aDelField[17] = DEL_OPTDV;
                aDelField[18] = DEL_CTRLDV1;
                aDelField[19] = DEL_CTRLDV2;
                aDelField[20] = DEL_CTRLDV3;
                aDelField[21] = DEL_IMPLEMENTFLAG;
                aDelField[22] = DEL_IMPLEMENTMOVE;
                aDelField[23] = DEL_IMPLEMENTTARGET;
                aDelField[24] = DEL_STARTPOSITION;
                aDelField[25] = DEL_CTRLLASTRUNTIME1;
                aDelField[26] = DEL_CTRLLASTRUNTIME2;
                aDelField[27] = DEL_CTRLLASTUPDATETIME1;
                aDelField[28] = DEL_CTRLLASTUPDATETIME2;
                aDelField[29] = DEL_DMCPUPDATEFLAG;
                aDelField[30] = DEL_ALTSOURCETAG;

                // Construct table header and column headings.
                sFName = "xlink.rpt";
                // sFName is a ref parameter and is overwritten with the fixed name, so the caller
                // gets "xlink.rpt" back whatever it passed in; the full path is under
                // ProjectTopDir.
                sCfgFile = System.IO.Path.Combine(AOLUtils.AppContentBase.ProjectTopDir, sFName);
                sb.AppendLine("\r\n                   " + AOLLocalization.Properties.Resources.XVariableConnectionReport + "\r\n                   ----------------------------");
                iTotalLinked = 0;
                iIdef = 0;

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // The three reads run in sequence, each only if the previous one succeeded.
                    // Each takes the lock separately, so other threads may query in between.
                    functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Variables ORDER BY MID", out rsVariable);
                }

                if (functionReturnValue == "")
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Tags", out rsTags);
                    }
                }

                if (functionReturnValue == "")
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Models", out rsModel);
                    }
                }

                if (functionReturnValue == "")
                {
                    // Lookup maps are keyed by the ID as text. A duplicate MID or TID makes Add
                    // throw, and the catch turns that into the error message, so no report is
                    // saved.
                    dicModel = new Dictionary<string, string>();
                    dicTags = new Dictionary<string, string>();
                    foreach (DataRow dr in rsModel.Rows)
                    {
                        dicModel.Add(dr["MID"].ToString(), dr["ModelName"].ToString());
                    }

                    foreach (DataRow dr in rsTags.Rows)
                    {
                        dicTags.Add(dr["TID"].ToString(), dr["TagName"].ToString());
                    }

                    // For each variable the 30 slots are resolved to tag names. bYes records
                    // whether any slot produced a non-blank name, and only such variables are
                    // printed.
                    foreach (DataRow dr in rsVariable.Rows)
                    {
                        bYes = false;
                        for (int i = 1; i <= 30; i++)
                        {
                            if (aDelField[i] == "")
                            {
                                // Slot 10 has no column, so it is printed as spaces and never
                                // counts toward bYes.
                                aHeading[i] = new string(' ', LNSTID);
                            }
                            else
                            {
                                // SourceTag and TargetTag may be NULL and are then read as 0
                                // (unlinked); every other column goes straight through
                                // Convert.ToInt32.
                                if (i == 2 || i == 1)
                                {
                                    if (Convert.IsDBNull(dr[aDelField[i]]))
                                    {
                                        iTarg = 0;
                                    }
                                    else
                                    {
                                        iTarg = Convert.ToInt32(dr[aDelField[i]]);
                                    }
                                }
                                else
                                {
                                    iTarg = Convert.ToInt32(dr[aDelField[i]]);
                                }

                                // A TID of 0 means no link and is printed as LNSTID spaces.
                                if (iTarg == 0)
                                {
                                    aHeading[i] = new string(' ', LNSTID);
                                }
                                else
                                {
                                    sTemp = iTarg.ToString();
                                    // GetTagName returns the name formatted to 35 characters, or
                                    // "" when the TID is not in Tags. A dangling link therefore
                                    // neither sets bYes nor keeps the column width.
                                    aHeading[i] = GetTagName(ref dicTags, sTemp, LNSTID);
                                    if (!bYes && aHeading[i].Trim() != "")
                                    {
                                        bYes = true;
                                    }
                                }
                            }
                        }

                        if (bYes)
                        {
                            // iIdef counts the printed variables and feeds the total line at the
                            // end.
                            iIdef++;
                            sRecordName = dr["Name"].ToString();
                            // The record name is underlined with one dash per character, for
                            // example "FC101" over "-----".
                            sb.AppendLine("\r\n " + sRecordName + "\r\n " + new string(Convert.ToChar("-"), sRecordName.Length));
                            // Labels map to slots, not to their order in aDelField. Src is
                            // SourceTag (1), Targ is RTOResultsValue (3) and Move is
                            // RTOResultsMove (13); further down, Pout is TargetTag (2), Fopt is
                            // FullCaseOutTag (4) and STB is Step (9). Slot 30, AltSourceTag, is
                            // never printed, yet a link there still sets bYes, so such a variable
                            // prints with blank fields.
                            sb.AppendLine(" Src: " + aHeading[1] + " Targ: " + aHeading[3] + " Move: " + aHeading[13]);
                            sb.AppendLine(" Spnt: " + aHeading[14] + " DmcL: " + aHeading[16] + " DmcH: " + aHeading[15]);
                            sb.AppendLine(" UB1: " + aHeading[7] + " UB2: " + aHeading[8] + " STB: " + aHeading[9]);
                            sb.AppendLine(" LB1: " + aHeading[5] + " LB2: " + aHeading[6] + " AcCn: " + aHeading[12]);
                            sb.AppendLine(" Cdv1: " + aHeading[18] + " Cdv2: " + aHeading[19] + " Cdv3: " + aHeading[20]);
                            sb.AppendLine(" Odv: " + aHeading[17] + " SPos: " + aHeading[24] + " ETfl: " + aHeading[29]);
                            sb.AppendLine(" Iflg: " + aHeading[21] + " Imov: " + aHeading[22] + " Itrg: " + aHeading[23]);
                            sb.AppendLine(" Rts1: " + aHeading[25] + " Rts2: " + aHeading[26]);
                            sb.AppendLine(" Uts1: " + aHeading[27] + " Uts2: " + aHeading[28]);
                            sb.AppendLine(" Fopt: " + aHeading[4] + " Pout: " + aHeading[2] + " ShPr: " + aHeading[11]);
                        }
                        iTotalLinked++;
                    }

                    // Save the file report
                    sb.AppendLine("\r\n    " + AOLLocalization.Properties.Resources.TotalLinkedPoints + " " + iIdef.ToString("###0").PadLeft(4));
                    // The total uses "###0" and is padded to four characters, so 7 becomes "   7".
                    // The whole text is then handed to SaveAppSettings for sCfgFile.
                    AOLUtils.AppUtils.SaveAppSettings(sCfgFile, sb.ToString());
                }
            }
            catch (Exception eCS)
            {
                functionReturnValue = eCS.Message + "\r\n" + eCS.StackTrace;
            }

            // The tables are cleared and disposed whether the report succeeded or not.
            if (rsTags != null)
            {
                rsTags.Clear();
                rsTags.Dispose();
                rsTags = null;
            }

            if (rsVariable != null)
            {
                rsVariable.Clear();
                rsVariable.Dispose();
                rsVariable = null;
            }

            if (rsModel != null)
            {
                rsModel.Clear();
                rsModel.Dispose();
                rsModel = null;
            }

            // This runs even after an error, so sFileContent receives whatever file is at sCfgFile
            // at that moment, not necessarily this run's report.
            AOLUtils.FileFolderUtils.GetFileContent(sCfgFile, out sFileContent);

            if (functionReturnValue.Length > 0) { functionReturnValue += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return functionReturnValue;
        }

        //---------------------------------------------------
        // Name: GetTagName
        // Returns: Error message, or "".
        //---------------------------------------------------
        private static string GetTagName(ref Dictionary<string,string> xDicTIDTagName, string sTID, int iWidth)
        {
            // Looks up sTID and formats the name to 35 characters with AOLFormatStr2, returning ""
            // when the ID is absent. An exception returns the error text with the routine suffix
            // in place of a name.
            String functionReturnValue = "";

            try
            {                            
                if (xDicTIDTagName.ContainsKey(sTID))
                {
                    return AOLUtils.StringUtils.AOLFormatStr2(xDicTIDTagName[sTID],(short) 35,true);
                }
            }
            catch (Exception eCS)
            {
                functionReturnValue = eCS.Message + "\r\n" + eCS.StackTrace;
            }

            if (functionReturnValue.Length > 0) { functionReturnValue += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return functionReturnValue;
        }        
        private static string GetTagNameFromDic(Dictionary<string,string> xDicTIDTagName, string sTID)
        {
            // Unlike GetTagName, this formats names to 25 characters, returns a row of dots as the
            // placeholder for unknown IDs, and throws instead of returning error text.
            String functionReturnValue = "";
            string sTagName = String.Empty;

            const string DIS_NONAME = "...................      ";

            try
            {                
                if (xDicTIDTagName.ContainsKey(sTID))
                {
                    sTagName = AOLUtils.StringUtils.AOLFormatStr2(xDicTIDTagName[sTID],(short) 25, true);
                }
                else
                {
                    sTagName = DIS_NONAME;
                }
            }
            catch (Exception eCS)
            {
                functionReturnValue = eCS.Message + "\r\n" + eCS.StackTrace;
            }

            if (functionReturnValue.Length > 0)
            {
                functionReturnValue += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
                // The message, stack trace and routine name are thrown as a new plain Exception,
                // so the return value always carries a tag name.
                throw new Exception(functionReturnValue);
            }

            return sTagName;
        }

        //---------------------------------------------------
        // Name: RpImpCfg
        // Parameters:
        //             ByRef sFName As String            'Name of output file
        //             ByRef sFileContent As String      ' the content of the report
        //             ByRef ostat As Integer             ' returned error value. 0=>ok,1 =>error
        // 
        // Descriptions:
        // Produce Implementation Configuration Report
        // 
        // Returns: Error message, or "".
        //---------------------------------------------------
        public static string RpImpCfg(ref string sFName, ref string sFileContent, out int ostat)
        {
            // Writes impcfg.rpt. It covers each variable, in Name then MID order, that links to at
            // least one existing tag outside RTOResultsValue, listing the names of the tags in its
            // implementation columns plus its period, delay and DMCCritical values.
            string functionReturnValue = "";
            int iIdef;
            bool bYes;
            // Slots set to "" are skipped without reading the row, so only RTOResultsValue (3) and
            // slots 13 to 29 are read here.
            const string DEL_SOURCETAG = "";
            const string DEL_TARGETTAG = "";
            const string DEL_RTORESULTSVALUE = "RTOResultsValue";
            const string DEL_FULLCASEOUTTAG = "";
            const string DEL_BOUNDSLOWER1TAG = "";
            const string DEL_BOUNDSLOWER2TAG = "";
            const string DEL_BOUNDSUPPER1TAG = "";
            const string DEL_BOUNDSUPPER2TAG = "";
            const string DEL_STEP = "";
            const string DEL_BLANK = "";
            const string DEL_SHADOWPRICE = "";
            const string DEL_ACTIVECONSTRAINT = "";
            const string DEL_RTORESULTSMOVE = "RTOResultsMove";
            const string DEL_SETPOINT = "SetPoint";
            const string DEL_DMCHIGH = "DMCHigh";
            const string DEL_DMCLOW = "DMCLow";
            const string DEL_OPTDV = "OptDV";
            const string DEL_CTRLDV1 = "CtrlDV1";
            const string DEL_CTRLDV2 = "CtrlDV2";
            const string DEL_CTRLDV3 = "CtrlDV3";
            const string DEL_IMPLEMENTFLAG = "ImplementFlag";
            const string DEL_IMPLEMENTMOVE = "ImplementMove";
            const string DEL_IMPLEMENTTARGET = "ImplementTarget";
            const string DEL_STARTPOSITION = "StartPosition";
            const string DEL_CTRLLASTRUNTIME1 = "CtrlLastRunTime1";
            const string DEL_CTRLLASTRUNTIME2 = "CtrlLastRunTime2";
            const string DEL_CTRLLASTUPDATETIME1 = "CtrlLastUpdateTime1";
            const string DEL_CTRLLASTUPDATETIME2 = "CtrlLastUpdateTime2";
            const string DEL_DMCPUPDATEFLAG = "DMCPUpdateFlag";
            const string DEL_ALTSOURCETAG = "";
            const int LNSTID = 35;

            string[] aDelField = new string[31];
            string[] aHeading = new string[31];
            string sCfgFile = string.Empty;

            string sIPeriod = string.Empty;
            string sIDelay = string.Empty;
            string sDMCCritical = string.Empty;

            int iValue;
            string sRecordName = string.Empty;
            DataRow[] drResults;
            DataTable rsVariable = null;
            DataTable rsTags = null;
            StringBuilder sb = new StringBuilder();

            ostat = 0;

            try
            {
                //--------------------
                // Delete heading 
                //--------------------
                aDelField[1] = DEL_SOURCETAG;
                aDelField[2] = DEL_TARGETTAG;
                aDelField[3] = DEL_RTORESULTSVALUE;
                aDelField[4] = DEL_FULLCASEOUTTAG;
                aDelField[5] = DEL_BOUNDSLOWER1TAG;
                aDelField[6] = DEL_BOUNDSLOWER2TAG;
                aDelField[7] = DEL_BOUNDSUPPER1TAG;
                aDelField[8] = DEL_BOUNDSUPPER2TAG;
                aDelField[9] = DEL_STEP;
                aDelField[10] = DEL_BLANK;
                aDelField[11] = DEL_SHADOWPRICE;
                aDelField[12] = DEL_ACTIVECONSTRAINT;
                aDelField[13] = DEL_RTORESULTSMOVE;
                aDelField[14] = DEL_SETPOINT;
                aDelField[15] = DEL_DMCHIGH;
                aDelField[16] = DEL_DMCLOW;
                aDelField[17] = DEL_OPTDV;
                aDelField[18] = DEL_CTRLDV1;
                aDelField[19] = DEL_CTRLDV2;
                aDelField[20] = DEL_CTRLDV3;
                aDelField[21] = DEL_IMPLEMENTFLAG;
                aDelField[22] = DEL_IMPLEMENTMOVE;
                aDelField[23] = DEL_IMPLEMENTTARGET;
                aDelField[24] = DEL_STARTPOSITION;
                aDelField[25] = DEL_CTRLLASTRUNTIME1;
                aDelField[26] = DEL_CTRLLASTRUNTIME2;
                aDelField[27] = DEL_CTRLLASTUPDATETIME1;
                aDelField[28] = DEL_CTRLLASTUPDATETIME2;
                aDelField[29] = DEL_DMCPUPDATEFLAG;
                aDelField[30] = DEL_ALTSOURCETAG;


                // sFName is overwritten with the fixed name, as in RpAllXLk, and the path is built
                // under ProjectTopDir.
                sFName = "impcfg.rpt";
                sCfgFile = System.IO.Path.Combine(AOLUtils.AppContentBase.ProjectTopDir, sFName);

                sb.AppendLine("\r\n         " + AOLLocalization.Properties.Resources.SolutionImplementationConfigurationReport + "\r\n         --------------------------------------------");

                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    // Sorting by Name and then MID lists the variables alphabetically. Only
                    // TagName and TID are read from Tags, which is all the lookups below need.
                    functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Variables ORDER BY Name, MID", out rsVariable);
                }

                if (functionReturnValue == "")
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT TagName, TID FROM Tags", out rsTags);
                    }
                }

                if (functionReturnValue == "")
                {
                    int iCount = 0;
                    iIdef = 0;
                    foreach (DataRow dr in rsVariable.Rows)
                    {
                        bYes = false;
                        for (int i = 1; i <= 30; i++)
                        {
                            if (aDelField[i] == "")
                            {
                                aHeading[i] = new string(' ', LNSTID);
                            }
                            else
                            {
                                // This is a direct unbox, so the column must hold an Int32; a NULL
                                // or any other type throws InvalidCastException, and the catch
                                // then ends the whole report.
                                iValue = (int)dr[aDelField[i]];

                                //------------------------------------------------
                                // If a blank tag on variable then disregard it
                                // And if tag is not in Tags Table then disregard it
                                //------------------------------------------------
                                if (iValue == 0)
                                {
                                    aHeading[i] = new string(' ', LNSTID);
                                }
                                else
                                {
                                    // Select takes a DataTable filter expression such as "TID=42".
                                    // Only the first match is used, and an ID with no Tags row is
                                    // treated as unlinked.
                                    drResults = rsTags.Select("TID=" + iValue.ToString());
                                    if (drResults.GetLength(0) == 0)
                                    {
                                        aHeading[i] = new string(' ', LNSTID);
                                    }
                                    else
                                    {
                                        aHeading[i] = AOLUtils.StringUtils.AOLFormatStr2(drResults[0]["TagName"].ToString(),(short) LNSTID, true);

                                        // A resolved RTOResultsValue link alone does not put a
                                        // variable in the report; any other resolved slot does.
                                        if (i != 3)
                                        {
                                            bYes = true;
                                        }
                                    }
                                }
                            }
                        }
                        if (bYes)
                        {
                            // These unboxes require DMCCritical to be a bit column and
                            // ImplementationPeriod and ImplementationDelay to be single-precision
                            // real columns.
                            if ((bool)dr["DMCCritical"])
                            {
                                sDMCCritical = "Yes";
                            }
                            else
                            {
                                sDMCCritical = "No";
                            }

                            // "#####0.0" keeps one decimal and PadLeft(8) right-aligns it, so 2.5
                            // becomes "     2.5". The delay is trimmed back to "2.5", while the
                            // period keeps its leading spaces inside its 35-wide field.
                            sIPeriod = ((float)dr["ImplementationPeriod"]).ToString("#####0.0").PadLeft(8);
                            sIDelay = ((float)dr["ImplementationDelay"]).ToString("#####0.0").PadLeft(8);

                            sIDelay = sIDelay.TrimStart();

                            if (iCount >= 7)
                            {
                                iCount = 0;
                            }

                            sRecordName = dr["Name"].ToString();
                            // Each printed variable opens with its name underlined by dashes, then
                            // three slots per line in the label order shown.
                            sb.AppendLine("\r\n " + sRecordName + "\r\n " + new string(Convert.ToChar("-"), sRecordName.Length));
                            sb.AppendLine(" SPos: " + aHeading[24] + " Targ: " + aHeading[3] + " Move: " + aHeading[13]);
                            sb.AppendLine(" Flag: " + aHeading[21] + " Rtrg: " + aHeading[23] + " Rmov: " + aHeading[22]);
                            // When a SetPoint tag is linked, the line shows it followed by padding
                            // before Opdv; otherwise the DMCHigh and DMCLow pair takes its place
                            // on that line.
                            if (aHeading[14].Trim() != "")
                            {
                                sb.AppendLine(" Sp  : " + aHeading[14] + "       " + new string(' ', LNSTID) + " Opdv: " + aHeading[17]);
                            }
                            else
                            {
                                sb.AppendLine(" Sphi  : " + aHeading[15] + " Splo: " + aHeading[16] + " Opdv: " + aHeading[17]);
                            }

                            sb.AppendLine(" Cdv1: " + aHeading[18] + " Cdv2: " + aHeading[19] + " Cdv3: " + aHeading[20]);
                            sb.AppendLine(" Rts1: " + aHeading[25] + " Rts2: " + aHeading[26] + " ETfl: " + aHeading[29]);
                            sb.AppendLine(" Uts1: " + aHeading[27] + " Uts2: " + aHeading[28]);
                            sb.AppendLine(" Rtim: " + AOLUtils.StringUtils.AOLFormatStr2(sIPeriod,(short) LNSTID, true) + " Del: " + AOLUtils.StringUtils.AOLFormatStr2(sIDelay,(short) LNSTID, true) + " Crit: " + AOLUtils.StringUtils.AOLFormatStr2(sDMCCritical,(short) LNSTID, true));

                            iCount++;
                            iIdef++;
                        }
                    }   //' rsVariable EOF
                    // The total counts printed variables, not tag links.
                    sb.AppendLine("\r\n    " + AOLLocalization.Properties.Resources.TotalLinkedPoints + " " + iIdef.ToString("###0").PadLeft(4));
                    // Save the file report
                    AOLUtils.AppUtils.SaveAppSettings(sCfgFile, sb.ToString());
                }
            }
            catch (Exception eCS)
            {
                functionReturnValue = eCS.Message + "\r\n" + eCS.StackTrace;
            }

            if (rsTags != null)
            {
                rsTags.Clear();
                rsTags.Dispose();
                rsTags = null;
            }

            if (rsVariable != null)
            {
                rsVariable.Clear();
                rsVariable.Dispose();
                rsVariable = null;
            }

            // This runs even after an error, so sFileContent reflects whatever file is at sCfgFile
            // at that moment.
            AOLUtils.FileFolderUtils.GetFileContent(sCfgFile, out sFileContent);

            if (functionReturnValue.Length > 0) { functionReturnValue += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return functionReturnValue;
        }

        // ---------------------------------------------
        // Create a file which has X variable formatted
        // ---------------------------------------------
        public static string RpOutTag(ref string sFName, ref string sFileContent, string sDevice, out int ostat)
        {
            // Writes outtag.rpt. Each tag, in TagName order, whose CIMIODevice matches sDevice (or
            // every tag when sDevice is "ALL") gets one numbered line per output role. The roles
            // are an average or steady-state tag type, a signal output listed in SigTIDs, and each
            // output column of any variable that points at the tag.
            string functionReturnValue = "";
            const int LNSTID = 35;
            const int LNDEVICEN = 24;
            int i;
            int iOutFind = 0;

            const string DEL_SOURCETAG = "SourceTag";
            const string DEL_TARGETTAG = "TargetTag";
            const string DEL_RTORESULTSVALUE = "RTOResultsValue";
            const string DEL_FULLCASEOUTTAG = "FullCaseOutTag";
            const string DEL_BOUNDSLOWER1TAG = "BoundsLower1Tag";
            const string DEL_BOUNDSLOWER2TAG = "BoundsLower2Tag";
            const string DEL_BOUNDSUPPER1TAG = "BoundsUpper1Tag";
            const string DEL_BOUNDSUPPER2TAG = "BoundsUpper2Tag";
            const string DEL_STEP = "Step";
            const string DEL_BLANK = "";
            const string DEL_SHADOWPRICE = "ShadowPrice";
            const string DEL_ACTIVECONSTRAINT = "ActiveConstraint";
            const string DEL_RTORESULTSMOVE = "RTOResultsMove";
            const string DEL_SETPOINT = "SetPoint";
            const string DEL_DMCHIGH = "DMCHigh";
            const string DEL_DMCLOW = "DMCLow";
            const string DEL_OPTDV = "OptDV";
            const string DEL_CTRLDV1 = "CtrlDV1";
            const string DEL_CTRLDV2 = "CtrlDV2";
            const string DEL_CTRLDV3 = "CtrlDV3";
            const string DEL_IMPLEMENTFLAG = "ImplementFlag";
            const string DEL_IMPLEMENTMOVE = "ImplementMove";
            const string DEL_IMPLEMENTTARGET = "ImplementTarget";
            const string DEL_STARTPOSITION = "StartPosition";
            const string DEL_CTRLLASTRUNTIME1 = "CtrlLastRunTime1";
            const string DEL_CTRLLASTRUNTIME2 = "CtrlLastRunTime2";
            const string DEL_CTRLLASTUPDATETIME1 = "CtrlLastUpdateTime1";
            const string DEL_CTRLLASTUPDATETIME2 = "CtrlLastUpdateTime2";
            const string DEL_DMCPUPDATEFLAG = "DMCPUpdateFlag";
            const string DEL_ALTSOURCETAG = "AltSourceTag";

            // Labels for the output-type column. A slot whose label is "" is not an output role
            // and is skipped even when its column name is set, for example SourceTag (1) and the
            // four bounds slots.
            const string DIS_OUT_PARAM = "X Variable Parameter Output";
            const string DIS_OUT_TARGET = "X Variable Optimzation Target";
            const string DIS_OUT_FULLCASE = "X Variable Full Optimzation Output";
            const string DIS_OUT_SHADOW = "X Variable Shadow Price Output";
            const string DIS_OUT_ACTIVECONS = "X Variable Active Constraint Output";
            const string DIS_OUT_RTOMOVE = "AOL calculated move";
            const string DIS_OUT_IMPFLAG = "Implementation move flag";
            const string DIS_OUT_IMPRTARG = "Implementation target value";
            const string DIS_OUT_IMPRMOVE = "Implementation move value";
            const string DIS_OUT_LASTUPDATE1 = "Loop update time stamp 1";
            const string DIS_OUT_LASTUPDATE2 = "Loop update time stamp 2";
            const string DIS_OUT_DMCPUPDATEFLAG = "DMCplus External target flag";

            string[] aDelField = new string[31];
            string[] aDisplay = new string[31];
            string sCfgFile = string.Empty;

            string sDev = string.Empty;
            string sUpperDev = string.Empty;
            string stmpDev = string.Empty;
            string sTag = string.Empty;
            string stmpTag = string.Empty;
            Int32 lTid;
            DataTable rsVariable = null;
            DataTable rsTags = null;
            DataTable rsSigTIDs = null;
            Microsoft.VisualBasic.Collection objSigTIDs = null;
            int iTotalOut, iAve, iIdef;
            StringBuilder sb = new StringBuilder();

            ostat = 0;

            try
            {
                //--------------------
                // Delete header
                //--------------------
                sDev = sDevice.ToUpper();
                aDelField[1] = DEL_SOURCETAG;
                aDelField[2] = DEL_TARGETTAG;
                aDelField[3] = DEL_RTORESULTSVALUE;
                aDelField[4] = DEL_FULLCASEOUTTAG;
                aDelField[5] = DEL_BOUNDSLOWER1TAG;
                aDelField[6] = DEL_BOUNDSLOWER2TAG;
                aDelField[7] = DEL_BOUNDSUPPER1TAG;
                aDelField[8] = DEL_BOUNDSUPPER2TAG;
                aDelField[9] = DEL_STEP;
                aDelField[10] = DEL_BLANK;
                aDelField[11] = DEL_SHADOWPRICE;
                aDelField[12] = DEL_ACTIVECONSTRAINT;
                aDelField[13] = DEL_RTORESULTSMOVE;
                aDelField[14] = DEL_SETPOINT;
                aDelField[15] = DEL_DMCHIGH;
                aDelField[16] = DEL_DMCLOW;
                aDelField[17] = DEL_OPTDV;
                aDelField[18] = DEL_CTRLDV1;
                aDelField[19] = DEL_CTRLDV2;
                aDelField[20] = DEL_CTRLDV3;
                aDelField[21] = DEL_IMPLEMENTFLAG;
                aDelField[22] = DEL_IMPLEMENTMOVE;
                aDelField[23] = DEL_IMPLEMENTTARGET;
                aDelField[24] = DEL_STARTPOSITION;
                aDelField[25] = DEL_CTRLLASTRUNTIME1;
                aDelField[26] = DEL_CTRLLASTRUNTIME2;
                aDelField[27] = DEL_CTRLLASTUPDATETIME1;
                aDelField[28] = DEL_CTRLLASTUPDATETIME2;
                aDelField[29] = DEL_DMCPUPDATEFLAG;
                aDelField[30] = DEL_ALTSOURCETAG;
                aDisplay[1] = DEL_BLANK;
                aDisplay[2] = DIS_OUT_PARAM;
                aDisplay[3] = DIS_OUT_TARGET;
                aDisplay[4] = DIS_OUT_FULLCASE;
                aDisplay[5] = DEL_BLANK;
                aDisplay[6] = DEL_BLANK;
                aDisplay[7] = DEL_BLANK;
                aDisplay[8] = DEL_BLANK;
                aDisplay[9] = DEL_BLANK;
                aDisplay[10] = DEL_BLANK;
                aDisplay[11] = DIS_OUT_SHADOW;
                aDisplay[12] = DIS_OUT_ACTIVECONS;
                aDisplay[13] = DIS_OUT_RTOMOVE;
                aDisplay[14] = DEL_BLANK;
                aDisplay[15] = DEL_BLANK;
                aDisplay[16] = DEL_BLANK;
                aDisplay[17] = DEL_BLANK;
                aDisplay[18] = DEL_BLANK;
                aDisplay[19] = DEL_BLANK;
                aDisplay[20] = DEL_BLANK;
                aDisplay[21] = DIS_OUT_IMPFLAG;
                aDisplay[22] = DIS_OUT_IMPRMOVE;
                aDisplay[23] = DIS_OUT_IMPRTARG;
                aDisplay[24] = DEL_BLANK;
                aDisplay[25] = DEL_BLANK;
                aDisplay[26] = DEL_BLANK;
                aDisplay[27] = DIS_OUT_LASTUPDATE1;
                aDisplay[28] = DIS_OUT_LASTUPDATE2;
                aDisplay[29] = DIS_OUT_DMCPUPDATEFLAG;
                aDisplay[30] = DEL_BLANK;

                // Construct table header and column headings.
                sFName = "outtag.rpt";
                sCfgFile = System.IO.Path.Combine(AOLUtils.AppContentBase.ProjectTopDir, sFName);

                // The header is kept in esb because it is written again further down.
                string esb = "\r\n                             TAG Output Report\r\n                             -----------------\r\n\r\n        TAG                                  Device                     Output Type\r\n        -----------------------------------  ------------------------   --------------------------";

                sb.AppendLine(esb);
                lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                {
                    functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(),"SELECT * FROM Variables ORDER BY MID", out rsVariable);
                }

                if (functionReturnValue == "")
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM Tags ORDER BY TagName", out rsTags);
                    }
                }

                if (functionReturnValue == "")
                {
                    lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
                    {
                        // Only SigTIDs rows marked as outputs with a nonzero TID are loaded.
                        functionReturnValue = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), "SELECT * FROM SigTIDs WHERE IsOutput = 1 AND TID <> 0", out rsSigTIDs);
                    }
                }

                if (functionReturnValue == "")
                {
                    // Keyed by the TID text so that IsInCol can test membership by key; a
                    // duplicate TID makes Add throw, which is reported as the error message.
                    objSigTIDs = new Microsoft.VisualBasic.Collection();
                    foreach (DataRow dr in rsSigTIDs.Rows)
                    {
                        objSigTIDs.Add(dr["TID"], dr["TID"].ToString(), null, null);
                    }

                    iTotalOut = 0;
                    iAve = 0;
                    iIdef = 0;
                    foreach (DataRow dr in rsTags.Rows)
                    {
                        // iAve counts lines since the last header write, while iIdef numbers every
                        // output line and gives the final total.
                        iTotalOut++;

                        sUpperDev = dr["CIMIODevice"].ToString();
                        // Tags on other devices print nothing. Meeting one after 50 or more
                        // counted lines resets iAve and passes "\r\n" plus the header to
                        // SaveAppSettings for the report path, ahead of the final save of the full
                        // text at the end.
                        if (sDevice != "ALL" && sDev != sUpperDev.ToUpper())
                        {
                            if (iAve >= 50)
                            {
                                iAve = 0;
                                AOLUtils.AppUtils.SaveAppSettings(sCfgFile,"\r\n"+ esb);
                            }
                        }
                        else
                        {
                            stmpDev = AOLUtils.StringUtils.AOLFormatStr2(sUpperDev,(short) LNDEVICEN, true);
                            // These unboxes require TagType to be a smallint column and TID an int
                            // column.
                            short iType = (short)dr["TagType"];
                            sTag = dr["TagName"].ToString();
                            stmpTag = AOLUtils.StringUtils.AOLFormatStr2(sTag,(short) LNSTID, true);

                            lTid = (int)dr["TID"];

                            // Average and steady-state tag types get a line from their type alone.
                            // The link search below still runs for them, so such a tag can appear
                            // on several lines.
                            if (iType == (short)eAOLTagTypes.gcllTAGS_AVGPV)
                            {
                                iAve++;
                                iIdef++;
                                // Layout: the number right-aligned in 4 characters, then the tag
                                // name in 35, the device in 24, and the role, for example "   1
                                // <tag>  <device>   Average Output".
                                sb.AppendLine(" " + iIdef.ToString("###0").PadLeft(4) + "   " + stmpTag + "  " + stmpDev + "   Average Output");
                            }
                            else if (iType == (short)eAOLTagTypes.gcllTAGS_SSPV)
                            {
                                iAve++;
                                iIdef++;
                                sb.AppendLine(" " + iIdef.ToString("###0").PadLeft(4) + "   " + stmpTag + "  " + stmpDev + "   Steady-State Output");

                            }
                            //------------------------------------------------
                            // Find out which Tag Type will be out put 
                            //------------------------------------------------
                            bool bChange = true;
                            // bChange lets the signal check run once per tag, on the first pass
                            // through the nested loops. That pass needs at least one Variables
                            // row, and the Description printed after "SIGNAL - " comes from that
                            // first row in MID order.
                            foreach (DataRow dr1 in rsVariable.Rows)
                            {
                                for (i = 1; i <= 30; i++)
                                {
                                    if (bChange == true)
                                    {
                                        bChange = false;
                                        if (iType == (short)eAOLTagTypes.gcllTAGS_SIGNAL && AOLUtils.CollectionUtils.IsInCol(objSigTIDs, lTid.ToString()))
                                        {
                                            iAve++;
                                            iIdef++;
                                            sb.AppendLine(" " + iIdef.ToString("###0").PadLeft(4) + "   " + stmpTag + "  " + stmpDev + "   SIGNAL - " + dr1["Description"]);
                                        }
                                    }

                                    // Slot 1 never gets past this test because its label is blank,
                                    // so the NULL handling below matters only for TargetTag (2).
                                    if (aDelField[i] == "" || aDisplay[i] == "")
                                    {
                                        continue;
                                    }
                                    else if (i == 2 || i == 1)
                                    {
                                        if (Convert.IsDBNull(dr1[aDelField[i]]))
                                        {
                                            iOutFind = 0;
                                        }
                                        else
                                        {
                                            iOutFind = (int)dr1[aDelField[i]];
                                        }

                                    }
                                    else
                                    {
                                        iOutFind = (int)dr1[aDelField[i]];
                                    }

                                    // Each variable column equal to this TID adds a line. For
                                    // example, a tag that is the TargetTag of one variable and the
                                    // RTOResultsMove of another prints one "X Variable Parameter
                                    // Output" line and one "AOL calculated move" line.
                                    if (lTid == iOutFind)
                                    {
                                        iAve++;
                                        iIdef++;
                                        sb.AppendLine(" " + iIdef.ToString("###0").PadLeft(4) + "   " + stmpTag + "  " + stmpDev + "   " + aDisplay[i]);
                                    }// ' For i
                                }
                            }        // ' rsVariable
                        }
                    }      // ' rsTags
                    // The total is the number of lines printed, so a tag with several roles is
                    // counted more than once.
                    sb.AppendLine("\r\n        " + AOLLocalization.Properties.Resources.TotalOutputTags + " " + iIdef.ToString("###0").PadLeft(4));

                    // Save the file report
                    AOLUtils.AppUtils.SaveAppSettings(sCfgFile,sb.ToString());
                }
            }
            catch (Exception eCS)
            {
                functionReturnValue = eCS.Message + "\r\n" + eCS.StackTrace;
            }

            // Like the other reports, this reads back whatever file is at sCfgFile, even after an
            // error.
            AOLUtils.FileFolderUtils.GetFileContent(sCfgFile, out sFileContent);

            if (functionReturnValue.Length > 0) { functionReturnValue += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString(); }
            return functionReturnValue;
        }
    }
}

using AOLLocalization.Properties;
using AOLUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Collections.Concurrent;

namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : ClientAppContent
    {
        #region Timestamp Plot

        /// <summary>
        /// Reads each selected tag's file RawData\TagValues\&lt;name&gt;.txt under ProjectTopDir,
        /// keyed by the tag name as given. Tags without a file, or with five lines or fewer, are
        /// left out. An empty selection yields an empty dictionary and an empty string.
        /// </summary>
        public static string ReadRawdataForPlot(List<string> lstSelectedTagNames, out Dictionary<string, string[]> tagNameRawdataValues)
        {
            string ret = string.Empty;
            tagNameRawdataValues = new Dictionary<string, string[]>();
            try
            {
                DateTimeFormatInfo dtFormat = new DateTimeFormatInfo();
                dtFormat.FullDateTimePattern = "MM/dd/yyyy HH:mm";
                string strRawdataDir = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues");
                // The lock is held across all file reads, so other code locking _objLocked waits
                // until the whole selection is read.
                lock (_objLocked)
                {
                    foreach (string strTagName in lstSelectedTagNames)
                    {
                        string file = strTagName;
                        // The tag name is rewritten into a file name. A non-empty result is an
                        // error and stops the loop, and tags read so far stay in the dictionary.
                        ret = FileNames.HandleSpecialChaInFileName(ref file);
                        if (ret.Length > 0)
                        {
                            break;
                        }
                        string strFile = Path.Combine(strRawdataDir, file + ".txt");
                        if (File.Exists(strFile))
                        {
                            string[] strFileLines = File.ReadAllLines(strFile);
                            // Files of five lines or fewer are skipped, so six lines is the least
                            // that is kept.
                            if (strFileLines != null && strFileLines.Length > 5)
                            {
                                // A duplicate tag name in the selection makes Add throw, and the
                                // exception is returned as an error text.
                                tagNameRawdataValues.Add(strTagName, strFileLines);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text carries the message and stack trace, and the routine name is
                // appended below.
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (ret.Length > 0)
            {
                ret += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return ret;
        }

        /// <summary>
        /// Clears the current tag in TimestampOnplotClass before data is imported. Returns an empty
        /// string on success.
        /// </summary>
        public static string ReinitializeBeforeImportingData()
        {
            string ret = "";
            try
            {
                TimestampOnplotClass.CurrentTagName = "";
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (ret != "")
            {
                ret += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return ret;
        }


        #endregion

        #region GB Report

        /// <summary>
        /// Fills only the out tables the chosen report type needs, and the others stay null. Each
        /// ref timestamp is handed to the incremental readers, which advance it after a successful
        /// read. Returns an empty string on success, otherwise an error text ending with the
        /// routine name.
        /// </summary>
        public static string GetDBRptRSs(short iRptType, string sPw, bool TagHasOrder, short iTagOrder, ref double[] TagTimeStamp, out DataTable rsTags, out DataTable rsModels, ref double[] ModelTimeStamp,
           bool VarHasOrder, short iVarOrder, ref double[] VarTimeStamp, out DataTable rsVars, ref double dTimeSig, out DataTable rsSig, ref double dTimeSection, out DataTable rsSection)
        {
            string ret = "";
            short i;
            string strCfgTimeStampName = String.Empty;
            string strOrderName = String.Empty;
            DataTable rs = null;
            rsTags = null;
            rsModels = null;
            rsVars = null;
            rsSig = null;
            rsSection = null;
            try
            {
            double dbTimeUnit = AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Units"));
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
            if (rsVars != null)
            {
                rsVars.Clear();
                rsVars.Dispose();
                rsVars = null;
            }
            if (rsSig != null)
            {
                rsSig.Clear();
                rsSig.Dispose();
                rsSig = null;
            }
            if (rsSection != null)
            {
                rsSection.Clear();
                rsSection.Dispose();
                rsSection = null;
            }
            // Inside each case, the break in an error check leaves the whole switch, so the
            // remaining reads for that report are skipped after the first failure.
            switch (iRptType)
            {
                case (short)ModuleDB.DBRptType.DB_Avg_ToType8Rpt:
                    ret = GetAvgSSD(sPw, TagHasOrder, ref TagTimeStamp, iTagOrder, out rsTags);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetVarSourceTagLink(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_XPair_Alt:
                    ret = GetXPairB(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_print_all_tag_names_fbk_atlas:
                    ret = GetTagList(sPw, out rsTags, ref TagTimeStamp);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetVarIOLink(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_print_gvar_bounds_fbk:
                    // dbTimeUnit is the configuration timestamp stored under "Units", passed by
                    // ref so GetVarGBounds can compare and update it.
                    ret = GetVarGBounds(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref dbTimeUnit, out rs, ref TagTimeStamp, out rsTags, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_List_AvgOutputTag_to_SSTag_Type10Rpt:
                    ret = GetAvgSSDLimit(sPw, TagHasOrder, ref TagTimeStamp, iTagOrder, out rsTags);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetVarSourceTagLink(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_print_quick_tag_param_fbk:
                    ret = GetTagList(sPw, out rsTags, ref TagTimeStamp);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetRampCfg(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_sig_tag_io_validation_fb:
                    // Signals are read as a whole table ordered by SIGNAME, with dTimeSig as their
                    // last-read time.
                    strCfgTimeStampName = "SigTIDs";
                    i = AOLSystemHelper.GetCfgTimeStampIndex(strCfgTimeStampName);
                    strOrderName = "SIGNAME";
                    ret = GetWholeTable(sPw, strCfgTimeStampName, i, strOrderName, out rsSig, ref dTimeSig);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetCimIODevice(sPw, TagHasOrder, ref TagTimeStamp, iTagOrder, out rsTags);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetOutputTag(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_SIG_Section_Tag_Validation:
                    strCfgTimeStampName = "SigTIDs";
                    i = AOLSystemHelper.GetCfgTimeStampIndex(strCfgTimeStampName);
                    strOrderName = "SIGNAME";
                    ret = GetWholeTable(sPw, strCfgTimeStampName, i, strOrderName, out rsSig, ref dTimeSig);
                    if (ret != "")
                    {
                        break;
                    }
                    // Sections are read the same way, ordered by NAME and tracked by dTimeSection.
                    strCfgTimeStampName = "Sections";
                    i = AOLSystemHelper.GetCfgTimeStampIndex(strCfgTimeStampName);
                    strOrderName = "NAME";
                    ret = GetWholeTable(sPw, strCfgTimeStampName, i, strOrderName, out rsSection, ref dTimeSection);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetModelTagLink(sPw, out rsModels, ref ModelTimeStamp).ToString();
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetTTLinks(sPw, TagHasOrder, ref TagTimeStamp, iTagOrder, out rsTags);
                    if (ret != "")
                    {
                        break;
                    }
                    DataTable dtModelName = null, dtVarName = null;
                    // The two extra tables from GetVTLinks stay local in this report, since
                    // rsModels and rsTags come from the calls above.
                    ret = GetVTLinks(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, true, ref TagTimeStamp, out dtModelName, true, ref ModelTimeStamp, out dtVarName);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_QuickTagList_Type7Rpt:
                    ret = GetTagList(sPw, out rsTags, ref TagTimeStamp);
                    if (ret != "")
                    {
                        break;
                    }
                    ret = GetVarSourceTagLink(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_TTLink_VTLink_MTLink:
                    // This report takes all three of its tables from the single GetVTLinks call.
                    ret = GetVTLinks(sPw, VarHasOrder, iVarOrder, ref VarTimeStamp, out rsVars, false, ref TagTimeStamp, out rsTags, false, ref ModelTimeStamp, out rsModels);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                case (short)ModuleDB.DBRptType.DB_TTParamLink:
                    ret = GetTagParamLink(sPw, TagHasOrder, ref TagTimeStamp, iTagOrder, out rsTags);
                    if (ret != "")
                    {
                        break;
                    }
                    break;
                default:
                    // An unknown report type is an error, so every out table stays null.
                    ret = Resources.UnexpectedDatabaseReportType;
                    break;
            }            
            
            }

            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }

            // On any failure, tables filled by earlier steps are disposed and nulled, so the
            // caller gets either the full set or none.
            if (ret.Length > 0)
            {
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
                if (rsVars != null)
                {
                    rsVars.Clear();
                    rsVars.Dispose();
                    rsVars = null;
                }
                if (rsSig != null)
                {
                    rsSig.Clear();
                    rsSig.Dispose();
                    rsSig = null;
                }
                if (rsSection != null)
                {
                    rsSection.Clear();
                    rsSection.Dispose();
                    rsSection = null;
                }
                ret += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return ret;
        }

        #region Collect Data
        /// <summary>
        /// Reads the Tags table incrementally. TID is always selected, plus only those columns
        /// whose stamps in TimeStamp are older than the configuration timestamps. rs is null after
        /// an early return or a failure.
        /// </summary>
        private static string GetAvgSSD(string sPw, bool HasOrder, ref double[] TimeStamp, short iOrder, out DataTable rs)
        {
            string ret = "";
            string strSelection = String.Empty;
            string strOrder = String.Empty;
            
            rs = null;
            double dbTS;
            bool bDataUpdated;
            bool[] fFlgs = new bool[6];
            try
            {
                bool bFailSafely = false;
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                // Each TimeStamp slot holds the OLE Automation time at which one column was last
                // read. A slot older than its matching configuration timestamp means that column
                // changed since then. Slots 0 to 5 map to Tag_Added, Tag_Deleted, Tags_TagName,
                // Tags_SSOutputTag, Tags_AverageTag and Tags_TagType, so the array needs at least
                // six entries. A shorter array throws, and the exception comes back as an error
                // text.
                if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added")))
                {
                    fFlgs[0] = true;
                    bFailSafely = true;
                }
                // A deletion selects no extra column, but the raised flag still forces the query
                // so the returned TID list no longer holds removed rows.
                if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tag_Deleted")))
                {
                    fFlgs[1] = true;
                }
                // An added tag brings rows whose columns were never read, so every column is
                // reselected whatever its own timestamp says.
                if (bFailSafely == true)
                {
                    for (int i = 2; i < 6; i++)
                    {
                        fFlgs[i] = true;
                    }
                }
                else
                {
                    if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName")))
                    {
                        fFlgs[2] = true;
                    }
                    if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_SSOutputTag")))
                    {
                        fFlgs[3] = true;
                    }
                    if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_AverageTag")))
                    {
                        fFlgs[4] = true;
                    }
                    if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagType")))
                    {
                        fFlgs[5] = true;
                    }
                }
                bDataUpdated = true;
                for (int i = 0; i < 6; i++)
                {
                    if (fFlgs[i] == true)
                    {
                        bDataUpdated = false;
                        break;
                    }
                }
                // If nothing is stale and an order is already in place, this returns success with
                // rs left null. The caller must keep its previous table rather than treat null as
                // empty. Without HasOrder the query still runs, selecting only TID when no column
                // is stale.
                if (HasOrder && bDataUpdated == true)
                {
                    return ret;
                }
                strSelection = "SELECT TID";
                if (fFlgs[2] == true)
                {
                    strSelection += ", TagName, TagNameUserEntered";
                }
                if (fFlgs[3] == true)
                {
                    strSelection += ", SSOutputTag, SSOutputTagUserEntered";
                }
                if (fFlgs[4] == true)
                {
                    strSelection += ", AverageTag, AverageTagUserEntered";
                }
                if (fFlgs[5] == true)
                {
                    strSelection += ", TagType, TagTypeUserEntered";
                }
                if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TID"))
                {
                    strOrder = " FROM Tags ORDER BY TID";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "TagName"))
                {
                    strOrder = " FROM Tags ORDER BY TagName";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "SSOutputTag"))
                {
                    strOrder = " FROM Tags ORDER BY SSOutputTag";
                }
                else if (iOrder == AOLSystemHelper.GetOrderIndex("Tags", "AverageTag"))
                {
                    strOrder = " FROM Tags ORDER BY AverageTag";
                }
                else
                {
                    // An unknown order index skips the query and leaves every timestamp untouched.
                    ret = Resources.UnknownSortingOrder;
                }

                if (ret == "")
                {
                    strSelection += strOrder;                
                    // The time is taken before the query, so a change committed while the query
                    // runs is newer than the stored stamp and is picked up on the next call.
                    dbTS = System.DateTime.Now.ToOADate();
                    // Every read over the shared configuration connection goes through this lock.
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        ret = SQLDBUtils.GetCliRS(GetCfgDBCn(), strSelection, out rs);
                    }
                    // Timestamps advance only after a successful read. On failure they stay old,
                    // so the same columns are requested again next time.
                    if (ret == "")
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            if (fFlgs[i] == true)
                            {
                                TimeStamp[i] = dbTS;
                            }
                        }
                    }
                }

            }
            
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (ret.Length > 0)
            {
                if (rs != null)
                {
                    rs.Clear();
                    rs.Dispose();
                    rs = null;
                }
                ret += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return ret;
        }


        /// <summary>
        /// Uses the same incremental scheme as GetAvgSSD over eight Variables slots, after first
        /// refreshing the model list. Slots 0 to 7 map to Variable_Added, Variable_Deleted,
        /// Variables_Name, Variables_SourceTag, Variables_Critical, Variables_XID,
        /// Variables_VariableType and Variables_MID.
        /// </summary>
        private static string GetVarSourceTagLink(string sPw, bool HasOrder, short iOrder, ref double[] TimeStamp, out DataTable rs, ref double[] ModelTS, out DataTable rsModels)
        {
            string ret = "";
            string strSelection = String.Empty;
            string strOrder = String.Empty;

            rs = null;
            rsModels = null;
            
            double dbTS;
            bool[] fFlgs = new bool[8];
            try
            {
                bool bFailSafely = false;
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

                // An error from the model list skips the variable query entirely and leaves
                // TimeStamp unchanged.
                ret = GetModelList(sPw, out rsModels, ref ModelTS);
                if (ret == "")
                {
                    bool bMemberModels, bDataUpdated;
                    // Whether a model table came back decides below if MID ordering must be
                    // rebuilt even when no variable column is stale.
                    if (rsModels == null)
                    {
                        bMemberModels = false;
                    }
                    else
                    {
                        bMemberModels = true;
                    }

                    if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    {
                        fFlgs[0] = true;
                        bFailSafely = true;
                    }
                    if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    {
                        fFlgs[1] = true;
                    }
                    if (bFailSafely == true)
                    {
                        for (int i = 2; i < 8; i++)
                        {
                            fFlgs[i] = true;
                        }
                    }
                    else
                    {
                        // A stale Name also marks MID stale, so MID is reselected and its
                        // timestamp advances together with Name.
                        if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                        {
                            fFlgs[2] = true;
                            fFlgs[7] = true;
                        }
                        if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SourceTag")))
                        {
                            fFlgs[3] = true;
                        }
                        if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Critical")))
                        {
                            fFlgs[4] = true;
                        }
                        if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_XID")))
                        {
                            fFlgs[5] = true;
                        }
                        if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        {
                            fFlgs[6] = true;
                        }
                        if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        {
                            fFlgs[7] = true;
                        }
                    }
                    bDataUpdated = true;
                    for (int i = 0; i < 8; i++)
                    {
                        if (fFlgs[i] == true)
                        {
                            bDataUpdated = false;
                            break;
                        }
                    }
                    // MID ordering sorts by the joined ModelName, so a returned model table forces
                    // the query even when no variable column is stale. Any other order returns
                    // early with rs null.
                    if(HasOrder && bDataUpdated == true)
                    {
                        if((bMemberModels == false)||(iOrder != AOLSystemHelper.GetOrderIndex("Variables", "MID")))
                            return ret;
                    }
                    strSelection = "SELECT VarID";
                    if (fFlgs[2] == true)
                    {
                        strSelection += ", Name, NameUserEntered";
                    }
                    if (fFlgs[3] == true)
                    {
                        strSelection += ", SourceTag, SourceTagUserEntered";
                    }
                    if (fFlgs[4] == true)
                    {
                        strSelection += ", Critical, CriticalUserEntered";
                    }
                    if (fFlgs[5] == true)
                    {
                        strSelection += ", XID";
                    }
                    if (fFlgs[6] == true)
                    {
                        strSelection += ", VariableType";
                    }
                    if (fFlgs[7] == true)
                    {
                        // Under the join Models also has a MID column, so the name must be
                        // qualified or the query fails as ambiguous.
                        if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                        {
                            strSelection += ", Variables.MID";
                        }
                        else
                        {
                            strSelection += ", MID";
                        }
                    }
                    
                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                    {
                        strOrder = " FROM Variables ORDER BY VarID";
                    }                
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                    {
                        strOrder = " FROM Variables ORDER BY Name";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SourceTag"))
                    {
                        strOrder = " FROM Variables ORDER BY SourceTag";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Critical"))
                    {
                        strOrder = " FROM Variables ORDER BY Critical";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "XID"))
                    {
                        strOrder = " FROM Variables ORDER BY XID";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        // The inner join leaves out variables whose MID has no matching row in
                        // Models.
                        strOrder = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                    }
                    else
                    {
                        ret = Resources.UnknownSortingOrder;
                    }
                    if (ret == "")
                    {
                        strSelection += strOrder;
                        
                        dbTS = System.DateTime.Now.ToOADate();
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            ret = SQLDBUtils.GetCliRS(GetCfgDBCn(), strSelection, out rs);
                        }
                        if (ret == "")
                        {
                            // Eight flags map to eight slots, so TimeStamp needs at least eight
                            // entries.
                            for (int i = 0; i < 8; i++)
                            {
                                if (fFlgs[i] == true)
                                {
                                    TimeStamp[i] = dbTS;
                                }
                            }
                        }
                    }
                }
            }
            
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (ret.Length > 0)
            {
                ret += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return ret;
        }

        /// <summary>
        /// Uses the same incremental scheme as GetVarSourceTagLink over eleven slots. Slots 0 to 10
        /// map to Variable_Added, Variable_Deleted, Variables_Name, Variables_ParameterPair,
        /// Variables_SecMeas, Variables_PairedTo, Variables_AlternateTo, Variables_ManipulatedPair,
        /// Variables_ControlledPair, Variables_VariableType and Variables_MID.
        /// </summary>
        private static string GetXPairB(string sPw, bool HasOrder, short iOrder, ref double[] TimeStamp, out DataTable rs, ref double[] ModelTS, out DataTable rsModels)
        {
            string ret = "";
            string strSelection = String.Empty;
            string strOrder = String.Empty;

            rs = null;
            rsModels = null;

            double dbTS;
            bool[] fFlgs = new bool[11];
            try
            {
                bool bFailSafely = false;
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

                ret = GetModelList(sPw, out rsModels, ref ModelTS);
                if (ret == "")
                {
                    bool bMemberModels, bDataUpdated;
                    if (rsModels == null)
                    {
                        bMemberModels = false;
                    }
                    else
                    {
                        bMemberModels = true;
                    }

                    if (TimeStamp[0] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added")))
                    {
                        fFlgs[0] = true;
                        bFailSafely = true;
                    }
                    if (TimeStamp[1] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variable_Deleted")))
                    {
                        fFlgs[1] = true;
                    }
                    if (bFailSafely == true)
                    {
                        for (int i = 2; i < 11; i++)
                        {
                            fFlgs[i] = true;
                        }
                    }
                    else
                    {
                        // A stale Name also marks MID (slot 10) stale, as in GetVarSourceTagLink.
                        if (TimeStamp[2] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name")))
                        {
                            fFlgs[2] = true;
                            fFlgs[10] = true;
                        }
                        if (TimeStamp[3] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ParameterPair")))
                        {
                            fFlgs[3] = true;
                        }
                        if (TimeStamp[4] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_SecMeas")))
                        {
                            fFlgs[4] = true;
                        }
                        if (TimeStamp[5] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_PairedTo")))
                        {
                            fFlgs[5] = true;
                        }
                        if (TimeStamp[6] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_AlternateTo")))
                        {
                            fFlgs[6] = true;
                        }
                        if (TimeStamp[7] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ManipulatedPair")))
                        {
                            fFlgs[7] = true;
                        }
                        if (TimeStamp[8] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_ControlledPair")))
                        {
                            fFlgs[8] = true;
                        }
                        if (TimeStamp[9] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_VariableType")))
                        {
                            fFlgs[9] = true;
                        }
                        if (TimeStamp[10] < AOLSystemHelper.GetCfgTimeStampByIndex(AOLSystemHelper.GetCfgTimeStampIndex("Variables_MID")))
                        {
                            fFlgs[10] = true;
                        }
                    }
                    bDataUpdated = true;
                    for (int i = 0; i < 11; i++)
                    {
                        if (fFlgs[i] == true)
                        {
                            bDataUpdated = false;
                            break;
                        }
                    }
                    // Under MID ordering a returned model table forces the query, because the sort
                    // depends on ModelName.
                    if (HasOrder && bDataUpdated == true)
                    {
                        if ((bMemberModels == false) || (iOrder != AOLSystemHelper.GetOrderIndex("Variables", "MID")))
                            return ret;
                    }
                    strSelection = "SELECT VarID";
                    if (fFlgs[2] == true)
                    {
                        strSelection += ", Name, NameUserEntered";
                    }
                    if (fFlgs[3] == true)
                    {
                        strSelection += ", ParameterPair, ParameterPairUserEntered";
                    }
                    if (fFlgs[4] == true)
                    {
                        strSelection += ", SecMeas, SecMeasUserEntered";
                    }
                    if (fFlgs[5] == true)
                    {
                        strSelection += ", PairedTo, PairedToUserEntered";
                    }
                    if (fFlgs[6] == true)
                    {
                        strSelection += ", AlternateTo, AlternateToUserEntered";
                    }
                    if (fFlgs[7] == true)
                    {
                        strSelection += ", ManipulatedPair, ManipulatedPairUserEntered";
                    }
                    if (fFlgs[8] == true)
                    {
                        strSelection += ", ControlledPair, ControlledPairUserEntered";
                    }
                    if (fFlgs[9] == true)
                    {
                        strSelection += ", VariableType";
                    }
                    if (fFlgs[10] == true)
                    {
                        // The qualified name is needed only under the join, where Models also has
                        // MID.
                        if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                        {
                            strSelection += ", Variables.MID";
                        }
                        else
                        {
                            strSelection += ", MID";
                        }
                    }

                    if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "VarID"))
                    {
                        strOrder = " FROM Variables ORDER BY VarID";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "Name"))
                    {
                        strOrder = " FROM Variables ORDER BY Name";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ParameterPair"))
                    {
                        strOrder = " FROM Variables ORDER BY ParameterPair";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "SecMeas"))
                    {
                        strOrder = " FROM Variables ORDER BY SecMeas";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "PairedTo"))
                    {
                        strOrder = " FROM Variables ORDER BY PairedTo";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "AlternateTo"))
                    {
                        strOrder = " FROM Variables ORDER BY AlternateTo";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ManipulatedPair"))
                    {
                        strOrder = " FROM Variables ORDER BY ManipulatedPair";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "ControlledPair"))
                    {
                        strOrder = " FROM Variables ORDER BY ControlledPair";
                    }
                    else if (iOrder == AOLSystemHelper.GetOrderIndex("Variables", "MID"))
                    {
                        // The inner join leaves out variables without a matching model row.
                        strOrder = " FROM Variables INNER JOIN Models ON Variables.MID = Models.MID ORDER BY ModelName, Name";
                    }
                    else
                    {
                        ret = Resources.UnknownSortingOrder;
                    }
                    if (ret == "")
                    {
                        strSelection += strOrder;

                        dbTS = System.DateTime.Now.ToOADate();
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            ret = SQLDBUtils.GetCliRS(GetCfgDBCn(), strSelection, out rs);
                        }
                        if (ret == "")
                        {
                            for (int i = 0; i < 11; i++)
                            {
                                if (fFlgs[i] == true)
                                {
                                    TimeStamp[i] = dbTS;
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (ret.Length > 0)
            {
                ret += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return ret;
        }

        #endregion

        #endregion

    }
}

/*
 * Static helpers that work on the shared configuration database, a variable-list database file and
 * history folders on disk. Each returns an error string that is empty on success. Exceptions are
 * caught and turned into the message plus the stack trace, and any non-empty result gets a
 * Routine= suffix naming the class and method. Every statement on the configuration connection
 * from GetCfgDBCn runs while m_cnCfgDBSQLLockObject is held, so threads are serialised per
 * statement rather than across a whole method. GetXFileInfo calls GetCurHistInfo to find the
 * current history run folder from the model's history data file, then checks which X files exist
 * for that run.
 */
namespace AOLConfigDLL
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using AOLLocalization.Properties;
    using AOLUtils;

    public partial class ConfigDLLAppContent : ClientAppContent
    {
        /// <summary>
        /// Copies the Picture column from each ImageDisplay row of form iFID to the matching row of
        /// form iNewFID, using dicOldIDNewID to map old ImageIDs to new ones. Rows for the new FID
        /// must already exist, and a mapped ID with no new row is skipped. An old ImageID that is
        /// missing from the map throws KeyNotFoundException, which becomes the returned message,
        /// and nothing is committed.
        /// </summary>
        private static string CloneIamges(string sFormName, int iFID, string sNewFormName, int iNewFID, List<int> lstExistingID, Dictionary<int, int> dicOldIDNewID)
        {
            string sErr = "";
            DataTable dtOld = null;
            DataTable dtNew = null;

            try
            {
                int iImageID;
                int iNewImageID;
                string sFID = iFID.ToString();
                string sNewFID = iNewFID.ToString();
                string strSQL = "SELECT ImageID, Picture FROM ImageDisplay WHERE FID=" + sFID + " ORDER BY ImageID";
                object objSQLLock = m_cnCfgDBSQLLockObject;
                bool lockTaken = false;

                try
                {
                    // This works like a lock statement: lockTaken records whether the monitor was
                    // really entered, so the finally block exits only a monitor this thread owns.
                    Monitor.Enter(objSQLLock, ref lockTaken);
                    sErr = SQLDBUtils.GetCliRS(ConfigDLLAppContent.GetCfgDBCn(), strSQL, out dtOld);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(objSQLLock);
                    }
                }

                // Each stage runs only if the previous one returned an empty string, so the first
                // non-empty message is the one kept.
                if (sErr.Length == 0)
                {
                    strSQL = "SELECT ImageID, Picture FROM ImageDisplay WHERE FID=" + sNewFID + " ORDER BY ImageID";
                    objSQLLock = m_cnCfgDBSQLLockObject;
                    lockTaken = false;

                    try
                    {
                        Monitor.Enter(objSQLLock, ref lockTaken);
                        sErr = SQLDBUtils.GetCliRS(ConfigDLLAppContent.GetCfgDBCn(), strSQL, out dtNew);
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(objSQLLock);
                        }
                    }

                    if (sErr.Length == 0)
                    {
                        // For example, if old image 7 maps to 12, the inner scan stops at the
                        // first new row whose ImageID is 12. The cost grows as old rows times new
                        // rows.
                        foreach (DataRow rowOld in dtOld.Rows)
                        {
                            iImageID = (int)rowOld["ImageID"];
                            iNewImageID = dicOldIDNewID[iImageID];
                            foreach (DataRow rowNew in dtNew.Rows)
                            {
                                if ((int)rowNew["ImageID"] == iNewImageID)
                                {
                                    rowNew["Picture"] = rowOld["Picture"];
                                    break;
                                }
                            }
                        }

                        // Because the lock sections are separate, other threads may use the
                        // connection between the read of dtNew and this commit.
                        objSQLLock = m_cnCfgDBSQLLockObject;
                        lockTaken = false;

                        try
                        {
                            Monitor.Enter(objSQLLock, ref lockTaken);
                            // strSQL still holds the new-FID SELECT, so CommitCliRS is given the
                            // same query that filled dtNew.
                            sErr = SQLDBUtils.CommitCliRS(ConfigDLLAppContent.GetCfgDBCn(), strSQL, ref dtNew);
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(objSQLLock);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                sErr = exception.Message + "\r\n" + exception.StackTrace;
            }

            // This cleanup runs after success and failure alike, because the catch block does not
            // return.
            if (dtNew != null)
            {
                dtNew.Clear();
                dtNew.Dispose();
                dtNew = null;
            }

            if (dtOld != null)
            {
                dtOld.Clear();
                dtOld.Dispose();
                dtOld = null;
            }

            if (sErr.Length > 0)
            {
                sErr = sErr + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Always sets bIsDynamicCase to false and returns an empty string; no database is queried.
        /// </summary>
        public static string SetDynamicFlagForModel(string sModelName, out bool bIsDynamicCase)
        {
            string sErr = "";
            bIsDynamicCase = false;

            if (sErr.Length > 0)
            {
                sErr = sErr + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Runs SQLDBUtils.UpdateTIDMIDForCondDisp on sTableName only when sPw equals m_PwOnServer
        /// by ordinal, case-sensitive comparison. Otherwise it returns the localized
        /// invalid-password text and changes nothing.
        /// </summary>
        public static string UpdateTIDMIDForCondDisp(string sPw, string sTableName, bool bForTag)
        {
            string sErr = "";

            try
            {
                if (sPw != m_PwOnServer)
                {
                    sErr = string.Format(Resources.InvalidPassword);
                }
                else
                {
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        sErr = SQLDBUtils.UpdateTIDMIDForCondDisp(GetCfgDBCn(), sTableName, bForTag);
                    }
                }
            }
            catch (Exception exception)
            {
                sErr = exception.Message + "\r\n" + exception.StackTrace;
            }

            if (sErr != "")
            {
                sErr = sErr + "\r\nRoutine= " + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Empties the history root folder of model lMID. It reads HistoryRoot from Models, then
        /// deletes every subfolder recursively and every file directly inside the root, leaving the
        /// root itself in place. A failure on one item is recorded and deletion continues with the
        /// rest, so the result lists one line per item that could not be removed, joined with CRLF.
        /// </summary>
        public static string ClearHistRoot(int lMID)
        {
            string sHistRoot;
            string sErr = "";
            List<string> list = new List<string>();
            object destination = DBNull.Value;
            
            try
            {
                lock (m_cnCfgDBSQLLockObject)
                {
                    sErr = SQLDBUtils.GetConfigInfo(ConfigDLLAppContent.GetCfgDBCn(), "SELECT HistoryRoot, HistoryRootUserEntered FROM Models WHERE MID = " + lMID.ToString(), out destination);
                }

                if (sErr == "")
                {
                    // A null or DBNull value means no root is set for the model, and this is
                    // reported as an error rather than treated as nothing to clear.
                    if ((Convert.IsDBNull(destination) || (destination == null)) || (destination == DBNull.Value))
                    {
                        sErr = Resources.HistoryTopFolderIsNotDefinedForTheModel;
                    }
                    else
                    {
                        sHistRoot = destination.ToString();
                        if (!Directory.Exists(sHistRoot))
                        {
                            sErr = string.Format(Resources.HistoryRootFolderDoesNotExist, sHistRoot);
                        }
                        else
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(sHistRoot);
                            // Paths are rebuilt as the root, a separator and the entry name,
                            // rather than taken from the DirectoryInfo objects.
                            sHistRoot = sHistRoot + Path.DirectorySeparatorChar;
                            
                            foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
                            {
                                try
                                {
                                    // The true argument deletes the folder with all its contents;
                                    // without it a non-empty folder would throw.
                                    Directory.Delete(sHistRoot + subDir.Name, true);
                                }
                                catch (Exception)
                                {
                                    list.Add(string.Format(Resources.ErrorEncounteredWhileDeletingFolder, sHistRoot + subDir.Name));
                                }
                            }

                            foreach (FileInfo file in dirInfo.GetFiles())
                            {
                                try
                                {
                                    File.Delete(sHistRoot + file.Name);
                                }
                                catch (Exception)
                                {
                                    list.Add(string.Format(Resources.ErrorEncounteredWhileDeletingFile, sHistRoot + file.Name));
                                }
                            }

                            if (list.Count > 0)
                            {
                                sErr = string.Join("\r\n", list);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                sErr = exception.Message + "\r\n" + exception.StackTrace;
            }

            if (sErr != "")
            {
                sErr = sErr + "\r\nRoutine= " + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Reads the variable count and the value and bound settings of one variable from the
        /// variable-list database at sVDBPathName. The count comes from a LongName prefix match for
        /// model types 5 and 10, and from the stored NumVar for other types. The caller's sSQL then
        /// supplies the value and bounds, which are formatted as text.
        /// </summary>
        public static string GetAXVarPDFInfo(string sVDBPathName, short iModelType, string sHEOSubflowsheetName, string sSQL, ref string sValue, ref string sBoundType, ref string sSpecType, ref string sUB1, ref string sLB1, ref string sStepBound, ref bool bFileExist, bool bRequired, ref int nVar)
        {
            DataTable rs = null;
            SqlConnection dbConnection = null;
            bool bLocked = false;
            string sErr = "";
            string strSQL = null;
            double dValue = 0.0;

            try
            {
                sValue = "";
                sBoundType = "";
                sSpecType = "";
                sUB1 = "";
                sLB1 = "";
                sStepBound = "";
                // If the file is absent, all the text outputs stay empty, nVar is left as passed
                // in, and the method returns an empty string. Callers must check bFileExist to
                // tell this case from success.
                bFileExist = File.Exists(sVDBPathName);

                if (bFileExist)
                {
                    // bLocked reports whether connecting took a lock on the variable-list file,
                    // and it decides whether the file is unlocked at the end.
                    sErr = VarListDBUtils.ConnectToVarListDB(ProjectName, sVDBPathName, out bLocked, out dbConnection);
                    if (sErr == "")
                    {
                        if ((iModelType == 5) || (iModelType == 10))
                        {
                            string sHEOSubflowsheetNameWOQuote = HYSYSModelUtils.GetHEOPrefixByHEOSubflowsheetNameWOEndingDoubleQuote(sHEOSubflowsheetName);

                            sHEOSubflowsheetNameWOQuote = sHEOSubflowsheetNameWOQuote + AOLConstants.DoubleQuoteReplacement;
                            // Doubling single quotes keeps a prefix that contains an apostrophe
                            // inside the SQL literal. The trailing % makes LIKE match every
                            // LongName that starts with the prefix, and NodeType = 0 limits the
                            // count to those rows.
                            strSQL = "SELECT COUNT(*) As MyCount FROM VarList WHERE NodeType = 0 AND LongName LIKE '" + sHEOSubflowsheetNameWOQuote.Replace("'", "''") + "%'";
                            sErr = ConfigUtils.GetRsCountFromVarDBB(ref dbConnection, strSQL, ref nVar);
                        }
                        else
                        {
                            strSQL = "SELECT NumVar FROM XFileTimeStamp WHERE Name = 'VarList'";
                            sErr = SQLDBUtils.GetCliRS(dbConnection, strSQL, out rs);
                            if (String.IsNullOrEmpty(sErr))
                            {
                                // Rows[0] throws when there is no VarList row, and the catch turns
                                // that into the returned message.
                                nVar = Convert.ToInt32(rs.Rows[0]["NumVar"]);
                            }
                        }

                        if (String.IsNullOrEmpty(sErr))
                        {
                            // The count result is released here so that rs can be reused for the
                            // caller's query.
                            if (rs != null)
                            {
                                rs.Clear();
                                rs.Dispose();
                                rs = null;
                            }

                            // sSQL must return at least one row with the columns Value, Spec,
                            // BoundType, UpperBound, LowerBound and StepBound. Only the first row
                            // is read, and an empty result throws into the catch.
                            sErr = SQLDBUtils.GetCliRS(dbConnection, sSQL, out rs);
                            if (String.IsNullOrEmpty(sErr))
                            {
                                // A DBNull Value leaves sValue empty. The bound columns are
                                // converted without such a check, so a DBNull in any of them
                                // throws InvalidCastException and ends in the catch.
                                if (!Convert.IsDBNull(rs.Rows[0]["Value"]))
                                {
                                    dValue = Convert.ToDouble(rs.Rows[0]["Value"]);
                                    sValue = dValue.ToString(AOLUtils.StringUtils.DigitalFormat);
                                }
                                sSpecType = SpecTypeString(Convert.ToInt16(rs.Rows[0]["Spec"]));
                                sBoundType = BoundTypeString(Convert.ToInt16(rs.Rows[0]["BoundType"]));
                                sUB1 = Convert.ToDouble(rs.Rows[0]["UpperBound"]).ToString(StringUtils.DigitalFormat);
                                sLB1 = Convert.ToDouble(rs.Rows[0]["LowerBound"]).ToString(StringUtils.DigitalFormat);
                                sStepBound = Convert.ToDouble(rs.Rows[0]["StepBound"]).ToString(StringUtils.DigitalFormat);

                                if (rs != null)
                                {
                                    rs.Clear();
                                    rs.Dispose();
                                    rs = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                sErr = exception.Message + "\r\n" + exception.StackTrace;
            }

            // Cleanup runs after both success and failure: the connection is always closed, and
            // the file is unlocked only if this call locked it.
            if (rs != null)
            {
                rs.Clear();
                rs.Dispose();
                rs = null;
            }

            SQLDBUtils.CloseDBConnection(ref dbConnection, true);

            if (bLocked && !String.IsNullOrEmpty(sVDBPathName))
            {
                VarListDBUtils.UnlockVarListDB(sVDBPathName);
            }

            if (!String.IsNullOrEmpty(sErr))
            {
                sErr = sErr + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        /// <summary>
        /// Fills arrXFileExists with which X files exist, where entry i stands for file number i +
        /// 1. Entry 0 is taken from sVDBPathName, and the other entries are looked up in the
        /// current history run folder, except file 11, which is looked up in sOnDir.
        /// </summary>
        public static string GetXFileInfo(string sModelName, string sOnDir, string sHistTop, short iSolType, bool bRunModelInRTOMode, string sHEOSubFlowsheetName, short iModelType, short iSolMode1, short iSolMode2, short iSolMode3, string sVDBPathName, out string sHistDir, out string sStartDateTimeWithMSEnUSModelName, ref bool[] arrXFileExists)
        {
            string sErr = "";
            short iLower = 0;
            short iUpper = 0;
            short i = 0;
            string fileName = "";
            short iFileNo = 0;
            int index = 0;
            sHistDir = "";
            sStartDateTimeWithMSEnUSModelName = "";
            string sExtension = "";
            string sNewFileName = "";

            try
            {
                iLower = Convert.ToInt16(arrXFileExists.GetLowerBound(0));
                iUpper = Convert.ToInt16(arrXFileExists.GetUpperBound(0));
                i = iLower;

                // Every flag is reset first, so entries not checked below read as false.
                while (i <= iUpper)
                {
                    arrXFileExists[i] = false;
                    i += 1;
                }

                bool bDone = false;

                // History files are looked up only for model types up to 2 with solution type 2,
                // or for types 5 and 10 running in RTO mode. For any other combination only entry
                // 0 is set.
                if (((iModelType <= 2) && (iSolType == 2)) || (((iModelType == 5) || (iModelType == 10)) && bRunModelInRTOMode))
                {
                    sErr = GetCurHistInfo(sModelName, sHistTop, out sHistDir, out sStartDateTimeWithMSEnUSModelName);
                    // An error from GetCurHistInfo skips entry 0 as well. An empty sHistDir
                    // without an error, meaning no finished run was found, still lets entry 0 be
                    // checked.
                    if (!String.IsNullOrEmpty(sErr))
                    {
                        bDone = true;
                    }
                    else if (!String.IsNullOrEmpty(sHistDir))
                    {
                        i = iLower;
                        while (i <= iUpper)
                        {
                            iFileNo = (short)(i + 1);
                            // File number 1, which is entry 0, is skipped here because entry 0 is
                            // set from sVDBPathName below.
                            if (iFileNo != 1)
                            {
                                if (iFileNo != 11)
                                {
                                    FileFolderUtils.XFileName((short)(i + 1), iSolMode1, iSolMode2, iSolMode3, sHistDir, out fileName, out index);
                                }
                                else
                                {
                                    FileFolderUtils.XFileName((short)(i + 1), iSolMode1, iSolMode2, iSolMode3, sOnDir, out fileName, out index);
                                }

                                // For types 5 and 10 the subflowsheet name is inserted before the
                                // extension. For example, X.txt with subflowsheet S becomes
                                // X_S.txt in the same folder.
                                if ((iModelType == 5) || (iModelType == 10))
                                {
                                    string sFileNameWOExt = Path.GetFileNameWithoutExtension(fileName);

                                    sExtension = Path.GetExtension(fileName);
                                    sNewFileName = sFileNameWOExt + "_" + sHEOSubFlowsheetName + sExtension;
                                    fileName = Path.Combine(Path.GetDirectoryName(fileName), sNewFileName);
                                }

                                // Path.Combine returns fileName unchanged when it is already
                                // rooted, so sHistTop is prefixed only to a relative name.
                                fileName = Path.Combine(sHistTop, fileName);
                                arrXFileExists[i] = File.Exists(fileName);
                            }

                            i += 1;
                        }
                    }
                }

                if (!bDone)
                {
                    arrXFileExists[0] = File.Exists(sVDBPathName);
                }
            }
            catch (Exception exception)
            {
                sErr = exception.Message + "\r\n" + exception.StackTrace;
            }

            if (!String.IsNullOrEmpty(sErr))
            {
                sErr = sErr + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sErr;
        }

        public static string GetCurHistInfo(string sModelName, string sHistTop, out string sHistDir, out string sStartDateTimeWithMSEnUSBlankModelName)
        {
            string sErr = "";
            string content = "";
            string[] strArray = null;
            string historyDatFilePathName = null;
            short iCount = 0;
            short iLower = 0;
            string histDatFileName;
            short iLine = 0;

            sHistDir = "";
            sStartDateTimeWithMSEnUSBlankModelName = "";

            try
            {
                sErr = StringUtils.ModelNameToHistDatFileName(sModelName, out histDatFileName);

                if (sErr == "")
                {
                    historyDatFilePathName = Path.Combine(sHistTop, histDatFileName);
                    if (File.Exists(historyDatFilePathName))
                    {
                        if (!FileFolderUtils.GetFileContent(historyDatFilePathName, out content))
                        {
                            sErr = string.Format(Resources.FailedToRetrieveFile, historyDatFilePathName);
                        }
                        else if (string.IsNullOrEmpty(content))
                        {
                            sErr = string.Format(Resources.FileIsEmpty, historyDatFilePathName);
                        }
                        else
                        {
                            strArray = content.Split(new string[] { "\r\n" }, StringSplitOptions.None);

                            // A first line that is not a number throws and is reported through the
                            // catch. A count of zero or less leaves the outputs empty.
                            iCount = Convert.ToInt16(strArray[0]);
                            if (iCount > 0)
                            {
                                iLower = Convert.ToInt16(strArray.GetLowerBound(0));

                                if ((Convert.ToInt16(strArray.GetUpperBound(0)) - iLower) < (iCount * 6))
                                {
                                    sErr = string.Format(Resources.FileContainsFewerLinesThanExpected, historyDatFilePathName);
                                }
                                else
                                {
                                    iLine = (short)(iCount * 6 - 2);
                                    if (strArray[iLine].Trim() != "INCOMPLETE")
                                    {
                                        sStartDateTimeWithMSEnUSBlankModelName = strArray[iLine - 2].Trim();
                                        // The start time text is returned to the caller as it is,
                                        // and it is also converted into the run's folder name.
                                        sHistDir = AOLTime.DateTimeWithMSEnUSModelName2DirName(sStartDateTimeWithMSEnUSBlankModelName);
                                    }
                                    else
                                    {
                                        // Steps back one run: with a count of 2 the status line
                                        // becomes 4 and the start time line becomes 2. With a
                                        // count of 1 the index becomes -2, fails the test, and no
                                        // folder is returned.
                                        iLine -= 6;
                                        if (iLine > 2)
                                        {
                                            sStartDateTimeWithMSEnUSBlankModelName = strArray[iLine - 2].Trim();
                                            sHistDir = AOLTime.DateTimeWithMSEnUSModelName2DirName(sStartDateTimeWithMSEnUSBlankModelName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                sErr = exception.Message + "\r\n" + exception.StackTrace;
            }

            if (sErr != "")
            {
                sErr = sErr + "\r\nRoutine=" + MethodInfo.GetCurrentMethod().ReflectedType.Name + "." + MethodInfo.GetCurrentMethod().ToString();
            }

            return sErr;
        }
    }
}

/*
 * Manages snapshot text files under a project's SnapShots folder (create, read, list, rename,
 * delete) and validates tags against CIM-IO and ADSA process data sources, recording results in
 * the configuration database. The public string-returning methods return an empty string on
 * success; on failure the string holds an error message or exception text with the routine name
 * appended, and the real results come back through out and ref parameters. Snapshot and model-run
 * file names go through CombineInFolder, so a name cannot resolve outside its folder. Database
 * access goes through GetCfgDBCn while holding m_cnCfgDBSQLLockObject. ValidateTags and
 * ValidateTagsADSA parse tab-separated lines, skip the first line, update one Tags row per line by
 * TID, and write the edited lines back into the caller's text only when the run ended without
 * error or cancel.
 */
namespace AOLConfigDLL
{
    using AOLLocalization;
    using AOLUtils;
    using AspenTech.AO.DUtils;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public partial class ConfigDLLAppContent : ClientAppContent
    {
        // Methods
        private static string CombineInFolder(string folder, string fileName)
        {
            // The plain combined path is what gets returned; the full-path form below is used only
            // for the containment test.
            string path = Path.Combine(folder, fileName);
            // The folder is normalised to end in exactly one separator so the prefix test cannot
            // match a sibling such as "SnapShotsOld". For example, folder C:\P\SnapShots with
            // fileName "..\x.txt" gives full path C:\P\x.txt, which does not start with
            // C:\P\SnapShots\ and so is rejected.
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case, so a different casing of the same folder still passes.
            if (!Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                // Callers catch this inside their own try blocks and return the message instead of
                // letting it escape.
                throw new ArgumentException("Invalid file name: " + fileName);
            }
            return path;
        }
        /// <summary>
        /// Reports through bExistsAlready whether &lt;sName&gt;.txt exists in the SnapShots folder
        /// under ProjectPath; the returned string is only for errors.
        /// </summary>
        public static string VSnapshotNameExists(string sName, out bool bExistsAlready)
        {
            string str = "";
            bExistsAlready = false;
            try
            {
                // An escaping name throws here, so bExistsAlready stays false and the error text
                // is returned instead.
                string path = CombineInFolder(Path.Combine(AOLUtils.AppContentBase.ProjectPath, "SnapShots"), sName + ".txt");
                bool flag = System.IO.File.Exists(path);
                bExistsAlready = flag;
            }
            catch (Exception exception1)
            {
                Exception e = exception1;

                str = e.Message + "\r\n" + e.StackTrace;
            }
            if (str.Length > 0)
            {
                // Appends the declaring class and method signature so the caller can tell which
                // routine failed; the same suffix is added in the other string-returning methods
                // below.
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Writes sFilecontent to &lt;sSnapshotName&gt;.txt in the SnapShots folder, creating or
        /// overwriting it through FileFolderUtils.
        /// </summary>
        public static string PutSnapshotContent(string sSnapshotName, string sFilecontent)
        {
            string str = "";
            try
            {
                string FullFileName = CombineInFolder(Path.Combine(AOLUtils.AppContentBase.ProjectPath, "SnapShots"), sSnapshotName + ".txt");
                str = AOLUtils.FileFolderUtils.PutFileContent(FullFileName, sFilecontent);
                // The existence check runs only after the write reported success, so a failed
                // write returns its own message unchanged.
                if (str == "")
                {
                    str = AOLUtils.FileFolderUtils.EnsureFileExists(FullFileName, 10);
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (str.Length > 0)
            {
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Reads a whole snapshot file into sFilecontent, which is left empty on any error.
        /// </summary>
        public static string GetVSnapshotFileContent(string sSnapshotName, out string sFilecontent)
        {
            string res = "";
            string FullFileName = string.Empty;
            sFilecontent = string.Empty;
            try
            {
                // A null or empty name returns a localized message with the routine suffix and no
                // file access.
                if (string.IsNullOrEmpty(sSnapshotName))
                {
                    res = AOLLocalization.Properties.Resources.SnapshotNameCannotBeEmpty;
                }
                else
                {
                    FullFileName = CombineInFolder(Path.Combine(AOLUtils.AppContentBase.ProjectPath, "SnapShots"), sSnapshotName + ".txt");
                    res = AOLUtils.FileFolderUtils.GetFileContent(out sFilecontent, FullFileName);
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                res = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (res.Length > 0)
            {
                res = res + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return res;
        }

        /// <summary>
        /// Lists snapshot names, meaning the .txt file names in the SnapShots folder without their
        /// extension.
        /// </summary>
        public static string GetAllSnapshotNames(out List<string> lstSnapNames)
        {
            string str = "";
            lstSnapNames = new List<string>();
            try
            {
                // This path is not passed through CombineInFolder because no caller-supplied name
                // is involved. A missing folder throws, is caught, and leaves the list empty.
                foreach (string str2 in Directory.GetFiles(Path.Combine(AppContentBase.ProjectPath, "SnapShots"), "*.txt").ToList<string>())
                {
                    // Keeps only the text after the last directory separator, e.g.
                    // "C:\P\SnapShots\Run1.txt" becomes "Run1.txt".
                    string str3 = str2.Substring(str2.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    // Drops the last four characters, the ".txt" extension, so "Run1.txt" becomes
                    // "Run1".
                    str3 = str3.Substring(0, str3.Length - 4);
                    lstSnapNames.Add(str3);
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (str.Length > 0)
            {
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Renames a snapshot file. The folder here is resolved from AppContentBase.ProjectTopDir.
        /// </summary>
        public static string RenameSnapshotFile(string sOldName, string sNewName)
        {
            string str = "";
            try
            {
                string snapshotDir = Path.Combine(AppContentBase.ProjectTopDir, "SnapShots");
                // Both names are checked for containment before any file operation takes place.
                string oldFileName = CombineInFolder(snapshotDir, sOldName + ".txt");
                string newFileName = CombineInFolder(snapshotDir, sNewName + ".txt");

                // An existing target returns a localized message and leaves both files untouched.
                // A missing source file makes File.Move throw, and that exception's text is
                // returned.
                if (File.Exists(newFileName))
                {
                    str = string.Format(AOLLocalization.Properties.Resources.SanpshotFileAlreadyExists, newFileName);
                }
                else
                {
                    File.Move(oldFileName, newFileName);
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (str.Length > 0)
            {
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Deletes &lt;sName&gt;.txt from the SnapShots folder under ProjectTopDir; a missing file
        /// returns a localized message rather than succeeding silently.
        /// </summary>
        public static string DeleteSnapshotFile(string sName)
        {
            string str = "";
            try
            {
                string fileName = CombineInFolder(Path.Combine(AppContentBase.ProjectTopDir, "SnapShots"), sName + ".txt");
                if (!File.Exists(fileName))
                {
                    str = string.Format(AOLLocalization.Properties.Resources.SanpshotFileDoesNotExist, fileName);
                }
                else
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (str.Length > 0)
            {
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Same pattern as DeleteSnapshotFile, but for the ModelRunInputs folder and its own
        /// localized message.
        /// </summary>
        public static string DeleteModelRunInputFile(string sName)
        {
            string str = "";
            try
            {
                string fileName = CombineInFolder(Path.Combine(AppContentBase.ProjectTopDir, "ModelRunInputs"), sName + ".txt");
                if (!File.Exists(fileName))
                {
                    str = string.Format(AOLLocalization.Properties.Resources.ModelRunInputFileDoesNotExist, fileName);
                }
                else
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (str.Length > 0)
            {
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Collects the IDs of all snapshots whose SnapshotType is 1. The list is created before
        /// the query, so on error the caller gets an empty list.
        /// </summary>
        public static string GetPreRunSnapshotID(out List<int> snapshotIDLst)
        {
            string str = "";
            string CmdText = null;
            snapshotIDLst = null;
            try
            {
                snapshotIDLst = new List<int>();
                string left = "select SnapshotID from Snapshots WHERE SnapshotType = ";
                DataTable resultTable;
                short num = 1;
                CmdText = left + num.ToString();
                // The configuration connection is shared across these methods, so every query or
                // command on it is made while holding the same lock.
                lock (m_cnCfgDBSQLLockObject)
                {
                    str = AOLUtils.SQLDBUtils.GetCliRS(GetCfgDBCn(), CmdText, out resultTable);
                }
                if (str.Length == 0)
                {
                    // A null table with no error message is treated as a failure, and the query
                    // text itself is returned as the message.
                    if (resultTable == null)
                    {
                        str = CmdText;
                    }
                    else
                    {
                        int num2 = resultTable.Rows.Count - 1;
                        int index = 0;
                        while (index <= num2)
                        {
                            // The first column is converted through its string form, so a null or
                            // non-numeric value throws and is reported through the catch.
                            snapshotIDLst.Add(Convert.ToInt32(resultTable.Rows[index][0].ToString()));
                            index++;
                        }
                    }
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str = exception.Message + "\r\n" + exception.StackTrace;
            }

            if (str.Length > 0)
            {
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Removes every snapshot of type 1. It reads their IDs and names, deletes the rows, then
        /// deletes the matching files, then resets PreRunSnapshotID to 0 on all ResultSets and
        /// finally records a configuration change timestamp. Each step runs only if the previous
        /// one returned an empty string. When no such snapshots exist, nothing is changed.
        /// </summary>
        public static string CleanupSnapshots()
        {
            string Cmd = "";
            string CmdText = string.Empty;
            try
            {
                Cmd = "SELECT [SnapshotID], [Name] FROM Snapshots WHERE SnapshotType = ";
                short num = 1;
                CmdText = Cmd + num.ToString();
                DataTable resultTable;
                lock (m_cnCfgDBSQLLockObject)
                {
                    Cmd = SQLDBUtils.GetCliRS(GetCfgDBCn(), CmdText, out resultTable);
                }
                if (Cmd.Length == 0)
                {
                    if (resultTable == null)
                    {
                        Cmd = CmdText;
                    }
                    else
                    {
                        var dicSnapshotIDNameToDelete = new Dictionary<int, string>();

                        int num2 = resultTable.Rows.Count - 1;
                        int i = 0;
                        while (i <= num2)
                        {
                            // Dictionary.Add throws on a repeated SnapshotID, which ends the
                            // cleanup through the catch before any delete runs.
                            dicSnapshotIDNameToDelete.Add(Convert.ToInt32(resultTable.Rows[i][0].ToString()), resultTable.Rows[i][1].ToString());
                            i++;
                        }
                        if (dicSnapshotIDNameToDelete.Count() != 0)
                        {
                            // Single-element arrays pair one SQL command with its timestamp index
                            // for ExecuteCmdsWithTS. They are passed by ref and reused for the
                            // second command.
                            short[] idx = new short[1];
                            string[] CmdParam = new string[1];
                            idx[0] = AOLSystemHelper.GetCfgTimeStampIndex("Snapshot_Deleted");
                            CmdParam[0] = "DELETE FROM Snapshots WHERE [SnapshotType] = " + (1).ToString();
                            Cmd = ExecuteCmdsWithTS(m_PwOnServer, ref CmdParam, ref idx);

                            if (Cmd == "")
                            {
                                // Files are removed only after the row delete succeeded. Each file
                                // is addressed by its Name column through DeleteSnapshotFile,
                                // which applies the same containment check.
                                foreach (var kv in dicSnapshotIDNameToDelete)
                                {
                                    DeleteSnapshotFile(kv.Value);
                                }

                                idx[0] = AOLSystemHelper.GetCfgTimeStampIndex("ResultSets_PreRunSnapshotID");
                                CmdParam[0] = "UPDATE ResultSets SET [PreRunSnapshotID] = 0";
                                Cmd = ExecuteCmdsWithTS(m_PwOnServer, ref CmdParam, ref idx);

                                if (Cmd == "")
                                {
                                    Cmd = SetConfigDBChangeTimeStamp();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                Cmd = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (Cmd.Length > 0)
            {
                Cmd = Cmd + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return Cmd;
        }

        /// <summary>
        /// Looks up one tag through the Lstio calls and returns 0 on success, -1 for an unsupported
        /// DataType and -2 when the lookup reports an error. DataType 2 fills the numeric Value and
        /// DataType 4 fills the text CValue. When iValOnly is 0, Description and Units are also
        /// refreshed from the lookup.
        /// </summary>
        public static short SvrValidate(int iValOnly, string TagName, short DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat, ref string Description, ref string Units, ref float Value, ref string CValue, ref short Qual, ref string sErrMsg)
        {
            // Fixed-length buffers of NUL characters (513 and 129 characters) are passed by ref to
            // the Lstio calls to receive their output. The NUL padding is later stripped with
            // TrimRightAsc0.
            string Buf = new string('\0', 0x201);
            string ttr = new string('\0', 0x201);
            string Unit = new string('\0', 0x81);
            string CNam = new string('\0', 0x201);
            string Quality = new string('\0', 0x81);
            int Err = 0;
            short SvrValidateResult = 0;
            float Val = 0f;
            sErrMsg = string.Empty;
            // These defaults are set before any lookup, so the -1 and -2 paths return Qual 1 and
            // Value -9999.
            Qual = 1;
            Value = -9999f;
            // The request is stored in static fields of the class before the lookup.
            m_TagValueDataType = DataType;
            m_CimioDevice = CIMIODevice;
            m_CimioFormat = CIMIOFormat;
            m_CimioSource = CIMIOSource;
            m_CimioUnit = CIMIOUnit;
            m_TagName = TagName;

            switch (DataType)
            {
                case 2:
                case 4:
                    // Only the name-formatting call is done while holding Lstio.monitorSyncObject;
                    // apo_lstvtg below runs after the monitor is released.
                    System.Threading.Monitor.Enter(Lstio.monitorSyncObject);
                    try
                    {
                        Lstio.apo_lstfmtnm(CIMIODevice, CIMIOUnit, CIMIOSource, CIMIOFormat, TagName, ref Buf);
                    }
                    finally
                    {
                        // Pulse wakes one thread waiting on the monitor before it is released; the
                        // finally block releases it even if the call throws.
                        System.Threading.Monitor.Pulse(Lstio.monitorSyncObject);
                        System.Threading.Monitor.Exit(Lstio.monitorSyncObject);
                    }

                    // GetAValue is handed to the lookup along with iValOnly. Any non-zero Err
                    // returns -2 at once, leaving the ref outputs at their defaults.
                    Lstio.apo_lstvtg(Buf, DataType, ref ttr, ref Unit, ref Val, ref CNam, ref Quality, iValOnly, GetAValue, ref Err);
                    if (Err != 0)
                    {
                        SvrValidateResult = -2;
                        return SvrValidateResult;
                    }

                    // Only the first character of the returned quality text is converted to the
                    // integer quality code.
                    Qual = QualUtils.QualC2Int(Quality.Substring(0, 1));

                    if (DataType == 2)
                    {
                        Value = Val;
                    }
                    else
                    {
                        // The text value has trailing NULs removed first and then surrounding
                        // whitespace.
                        CValue = StringUtils.TrimRightAsc0(CNam);
                        CValue = CValue.Trim();
                    }
                    if (iValOnly == 0)
                    {
                        // Single quotes are removed from the description and units, and an empty
                        // result keeps the caller's existing value instead of blanking it.
                        string s = StringUtils.TrimRightAsc0(ttr.Trim());
                        s = s.Replace("'", "").Trim();
                        if (s != "")
                        {
                            Description = s;
                        }
                        s = StringUtils.TrimRightAsc0(Unit.Trim());
                        s = s.Replace("'", "").Trim();
                        if (s != "")
                        {
                            Units = s;
                        }
                    }

                    return SvrValidateResult;
                
                // Any DataType other than 2 or 4 is rejected without calling Lstio, and the number
                // is formatted into sErrMsg.
                default:
                    SvrValidateResult = -1;
                    sErrMsg = string.Format(AOLLocalization.Properties.Resources.InvalidDataTypeRequested, DataType);
                    return SvrValidateResult;
            }

        }

        /// <summary>
        /// Validates every tag line through SvrValidate, updates Tags.Validated per TID (4 on
        /// success, 1 on failure), and rewrites each line with the looked-up description, units,
        /// value, text value, quality and a True/False success flag. Progress and cancel go through
        /// xCallBackAgent.
        /// </summary>
        public static string ValidateTags(ref string sFileContent, ref int nSucceeded, ref int nFailed, ref string sMisc, ref ICallBackAgent xCallBackAgent, ref bool bCanceled)
        {
            string str2 = string.Empty;
            int num = 0;
            short DataType = 0;
            float Value = 0f;
            short Quality = 0;
            string errMsg = string.Empty;
            string Cmd = string.Empty;
            bCanceled = false;
            nSucceeded = 0;
            nFailed = 0;
            try
            {
                // Each line after the first needs at least 14 tab-separated fields. Field 0 is
                // TID, 1 tag name, 2 type, 3 to 6 CIM-IO device, source, unit and format, 7 and 8
                // description and units, 9 to 12 outputs, and 13 the iValOnly flag. A shorter
                // line, including an empty one, throws and ends the run with that exception's
                // text.
                string[] strArray = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
                int lowerBound = strArray.GetLowerBound(0);
                int upperBound = strArray.GetUpperBound(0);
                short cfgTimeStampIndex = AOLSystemHelper.GetCfgTimeStampIndex("Tags_Validated");
                // The total shown in progress messages is the number of lines after the first; for
                // example, 5 lines give "4".
                string str4 = (upperBound - lowerBound).ToString();
                int num5 = upperBound;
                int index = lowerBound + 1;
                while (index <= num5)
                {
                    string cValue = "";
                    string[] strArray2 = strArray[index].Split(new char[] { '\t' });
                    string tagName = strArray2[1];
                    // Only the exact text "String" selects type 4; anything else is validated as
                    // numeric type 2.
                    if (strArray2[2] == "String")
                    {
                        DataType = 4;
                    }
                    else
                    {
                        DataType = 2;
                    }
                    string cIMIODevice = strArray2[3];
                    string cIMIOSource = strArray2[4];
                    string cIMIOUnit = strArray2[5];
                    string cIMIOFormat = strArray2[6];
                    string description = strArray2[7];
                    string units = strArray2[8];
                    short result = SvrValidate(Convert.ToInt16(strArray2[13]), tagName, DataType, cIMIODevice, cIMIOSource, cIMIOUnit, cIMIOFormat, ref description, ref units, ref Value, ref cValue, ref Quality, ref errMsg);
                    strArray2[7] = description;
                    strArray2[8] = units;
                    if (DataType == 4)
                    {
                        strArray2[9] = "";
                    }
                    else
                    {
                        // String tags get an empty field 9 because Value is not set for them.
                        strArray2[9] = Value.ToString();
                    }
                    strArray2[10] = cValue;
                    strArray2[11] = QualUtils.QualInt2C(Quality);
                    // Field 12 becomes "True" or "False" from bool.ToString.
                    strArray2[12] = (result == 0).ToString();
                    // The counters are incremented before the TID check, so a line that stops the
                    // loop on a bad TID is already counted.
                    if (result == 0)
                    {
                        nSucceeded++;
                        Cmd = "UPDATE Tags SET Validated = 4";
                    }
                    else
                    {
                        nFailed++;
                        Cmd = "UPDATE Tags SET Validated = 1";
                    }
                    long lTID;
                    // The TID is parsed as a long and re-rendered into the SQL, so only a numeric
                    // value reaches the command. A non-numeric TID stops the whole run.
                    if (!long.TryParse(strArray2[0], out lTID))
                    {
                        str2 = "Invalid TID: " + strArray2[0];
                        break;
                    }
                    Cmd = Cmd + " WHERE TID = " + lTID.ToString();
                    lock (m_cnCfgDBSQLLockObject)
                    {
                        str2 = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), Cmd);
                    }
                    if (str2.Length > 0)
                    {
                        break;
                    }

                    // The validation timestamp is refreshed after each successful row update, not
                    // once at the end.
                    AOLSystemHelper.SetCfgTimeStampByIndex(cfgTimeStampIndex, DateTime.Now.ToOADate());
                    // A line is rewritten only after its database update succeeded.
                    strArray[index] = string.Join("\t", strArray2);
                    num++;
                    // Cancel is checked after the current tag is saved, so that row stays updated
                    // in the database even though sFileContent is then left unchanged.
                    if (xCallBackAgent.StopTask)
                    {
                        xCallBackAgent.SendMessage(AOLLocalization.Properties.Resources.Canceling);
                        bCanceled = true;
                        break;
                    }
                    // A progress message is sent every 40 tags, e.g. after tags 40, 80 and 120.
                    if (num % 40 == 0)
                    {
                        xCallBackAgent.SendMessage(string.Format(AOLLocalization.Properties.Resources.OutOfTagsProcessed + " (CIM-IO)", num.ToString(), str4));
                    }
                index++;
                }
                // The caller's text is replaced only when no error occurred and no cancel was
                // requested.
                if ((str2.Length == 0) && !bCanceled)
                {
                    sFileContent = string.Join("\r\n", strArray);
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str2 = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (str2.Length > 0)
            {
                str2 = str2 + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str2;
        }

        /// <summary>
        /// Shared progress and cancel check for the ADSA path. Cancel takes precedence over
        /// reporting, and a progress message is sent only when at least 40 tags have been processed
        /// since the last report. For example, lCount 85 with iLastUpdatedCount 40 gives a
        /// difference of 45, which triggers a message and sets iLastUpdatedCount to 85.
        /// </summary>
        private static string UpdateStatus(int lCount, int iTotal, ref int iLastUpdatedCount, ref ICallBackAgent xCallBackAgent, ref bool bCanceled)
        {
            string res = string.Empty;
            try
            {
                if (xCallBackAgent.StopTask)
                {
                    xCallBackAgent.SendMessage(AOLLocalization.Properties.Resources.Canceling);
                    bCanceled = true;
                }
                else if (lCount - iLastUpdatedCount >= 40)
                {
                    xCallBackAgent.SendMessage(string.Format(AOLLocalization.Properties.Resources.OutOfTagsProcessed + " (ADSA)", lCount.ToString(), iTotal.ToString()));
                    iLastUpdatedCount = lCount;
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                res = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (res.Length > 0)
            {
                res = res + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString() ;
            }
            return res;
        }

        /// <summary>
        /// Checks each tag against its ADSA data source and returns, in hsValidatedTags, the names
        /// that matched exactly one tag. The input maps each data source to its tag names.
        /// </summary>
        private static string ValidateTagsFromDataSource(Dictionary<string, HashSet<string>> dicDSTagNames, ref ICallBackAgent xCallBackAgent, ref bool bCanceled, out HashSet<string> hsValidatedTags)
        {
            string str = "";
            bool PDConnected;
            string FilterStr;

            int count = 0;
            int TotalCnt;
            int iLastUpdatedCount = 0;
            ProcessDataHelperBase xPDHelper = null;
            hsValidatedTags = new HashSet<string>();
            try
            {
                // The total is the sum of all name sets; for example, {DS1:{A,B}, DS2:{C}} gives
                // 3.
                TotalCnt = dicDSTagNames.Values.Sum(i => i.Count);

                // Without ADSA, process data, a helper or a data source, nothing is browsed. The
                // method then returns an empty string and an empty set, so every tag counts as not
                // validated.
                if (PDUtils.IsADSAInstalled && PDUtils.IsPDInstalled())
                {
                    if ((PDUtils.ProcessDataHelper != null) && PDUtils.ProcessDataHelper.HasDataSource)
                    {
                        foreach (string xDS in dicDSTagNames.Keys)
                        {
                            // The status is checked before each data source and again before each
                            // tag, so a cancel stops at either level.
                            str = UpdateStatus(count, TotalCnt, ref iLastUpdatedCount, ref xCallBackAgent, ref bCanceled);
                            if ((str != "") | bCanceled)
                            {
                                break;
                            }

                            // Failing to get a helper ends the whole run with that error.
                            str = PDUtils.GetProcessDataHelper(xDS, out xPDHelper);
                            if (str != "")
                            {
                                break;
                            }
                            // A connection error is cleared and that source's tags are counted as
                            // processed without being validated, so the remaining sources are
                            // still tried.
                            str = xPDHelper.ConnectToDataSourceIfNotYet(xDS, out PDConnected);
                            if (str != "")
                            {
                                str = "";
                                count += dicDSTagNames[xDS].Count;
                            }
                            else if (!PDConnected == true)
                            {
                                count += dicDSTagNames[xDS].Count;
                            }
                            else
                            {
                                foreach (string xTag in dicDSTagNames[xDS])
                                {
                                    str = UpdateStatus(count, TotalCnt, ref iLastUpdatedCount, ref xCallBackAgent, ref bCanceled);
                                    if ((str != "") | bCanceled)
                                    {
                                        break;
                                    }

                                    FilterStr = xTag;

                                    BrowserTagsRequest request = new BrowserTagsRequest
                                    {
                                        IsMatchAll = true,
                                        TagFilter = FilterStr
                                    };
                                    BrowserTagsResult result = new BrowserTagsResult();
                                    // Each tag name is used as an exact-match filter, and only a
                                    // result with exactly one match marks the tag as validated;
                                    // zero or several matches leave it out.
                                    xPDHelper.BrowseTags(xDS, request, result);
                                    if (result.MatchedTagsNames.Count > 1)
                                    {
                                        count++;
                                    }
                                    else if (result.MatchedTagsNames.Count == 0)
                                    {
                                        count++;
                                    }
                                    else
                                    {
                                        count++;
                                        hsValidatedTags.Add(xTag);
                                    }
                                }
                                // Carries an error or cancel from the inner tag loop out of the
                                // data-source loop as well.
                                if ((str != "") | bCanceled)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                str = exception.Message + "\r\n" + exception.StackTrace;
            }

            if (str.Length > 0)
            {
                str = str + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return str;
        }

        /// <summary>
        /// Validates one tag against one data source. On an exact single match it reads
        /// IP_DESCRIPTION and IP_ENG_UNITS into sDescription and sUnit and sets iValidationStatus
        /// to 4; any returned error sets it to 1.
        /// </summary>
        public static string ValidateATagFromDataSource(string sTagName, string sDataSource, ref string sDescription, ref string sUnit, ref string sADSAInfo, ref int iValidationStatus)
        {
            string res = "";
            bool PDConnected;
            ProcessDataHelperBase xPDHelper = null;
            List<string> PDItemTags = new List<string>()
            {
                "IP_DESCRIPTION","IP_ENG_UNITS"
            };
            List<object> PDItemValues = new List<object>();
            try
            {
                // Blank data source and blank tag name are checked first, in that order, and each
                // returns a localized message.
                if (string.IsNullOrEmpty(sDataSource))
                {
                    res = AOLLocalization.Properties.Resources.DataSourceCannotBeBlank;
                }
                else if (string.IsNullOrEmpty(sTagName))
                {
                    res = AOLLocalization.Properties.Resources.TagNameCannotBeBlank;
                }
                else if (!PDUtils.IsADSAInstalled)
                {
                    // Without ADSA only sADSAInfo is set and an empty string is returned, so
                    // iValidationStatus is left unchanged.
                    sADSAInfo = "ADSA has not been installed.";
                }
                else
                {
                    bool bProceed = true;
                    if (!PDUtils.IsPDInstalled())
                    {
                        // A missing process data install only records sADSAInfo; bProceed stays
                        // true, so validation still goes ahead.
                        sADSAInfo = "Process Data has not been installed.";
                    }
                    else if (PDUtils.ProcessDataHelper == null)
                    {
                        sADSAInfo = "Process Data Helper is null.";
                        bProceed = false;
                    }
                    else if (!PDUtils.ProcessDataHelper.HasDataSource)
                    {
                        sADSAInfo = "Process Data Source is empty.";
                        bProceed = false;
                    }

                    if (bProceed)
                    {
                        res = PDUtils.GetProcessDataHelper(sDataSource, out xPDHelper);
                        if (res == "")
                        {
                            res = xPDHelper.ConnectToDataSourceIfNotYet(sDataSource, out PDConnected);
                            if (res == "")
                            {
                                if (!PDConnected)
                                {
                                    // A connection attempt that reports no error but leaves the
                                    // source unconnected returns the helper's stored connection
                                    // error.
                                    res = xPDHelper.DSConnectionError;
                                }
                                else
                                {
                                    BrowserTagsRequest request = new BrowserTagsRequest
                                    {
                                        IsMatchAll = true,
                                        TagFilter = sTagName
                                    };

                                    BrowserTagsResult result = new BrowserTagsResult();
                                    xPDHelper.BrowseTags(sDataSource, request, result);
                                    if (result.MatchedTagsNames.Count <= 0)
                                    {
                                        res = string.Format(AOLLocalization.Properties.Resources.SpecifiedTagNameNotFound, sTagName);
                                    }
                                    else if (result.MatchedTagsNames.Count > 1)
                                    {
                                        res = AOLLocalization.Properties.Resources.MoreThanOneTagIsFound;
                                    }
                                    else
                                    {
                                        sDescription = "";
                                        sUnit = "";

                                        // The attributes are read for the matched name returned by
                                        // the browse, not for sTagName as typed.
                                        res = xPDHelper.GetTagAttributeValues(result.MatchedTagsNames[0], sDataSource, PDItemTags, PDItemValues);
                                        if (res.Length == 0)
                                        {
                                            if (PDItemValues != null)
                                            {
                                                if (PDItemValues.Count >= 2)
                                                {
                                                    // A value that is not a string becomes null through
                                                    // the as cast rather than throwing.
                                                    sDescription = (PDItemValues[0] != null) ? (PDItemValues[0] as string) : string.Empty;
                                                    sUnit = (PDItemValues[1] != null) ? (PDItemValues[1] as string) : string.Empty;
                                                }
                                            }
                                            // The status is set to 4 even when fewer than two
                                            // values came back, in which case description and unit
                                            // stay empty.
                                            iValidationStatus = 4;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                res = exception.Message + "\r\n" + exception.StackTrace;
            }

            if (res.Length > 0)
            {
                iValidationStatus = 1;
                res = res + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return res;
        }

        /// <summary>
        /// Validates tag lines against ADSA and writes "True" or "False" into each line's validated
        /// column, setting Tags.ADSAValidated to 4 or 1 by TID. The tags are first grouped by data
        /// source, then checked with one call to ValidateTagsFromDataSource, and finally the
        /// database and lines are updated.
        /// </summary>
        public static string ValidateTagsADSA(AOLAppTypeEnum xAppType, ref string sFileContent, ref ICallBackAgent xCallBackAgent, ref bool bCanceled)
        {
            string res = "";
            try
            {
                Dictionary<string, HashSet<string>> dicDSTagNames = new Dictionary<string, HashSet<string>>();

                HashSet<string> hsValidatedTags;
                int iADSA_VALIDATED;
                int iDataSource;

                string[] csvLines = sFileContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);

                // The column layout depends on the app type: XmlSheetApp reads the data source
                // from field 14, writes the flag to field 16 and uses field 15 as an include flag;
                // other apps use fields 2 and 4.
                if (xAppType == AOLAppTypeEnum.XmlSheetApp)
                {
                    iADSA_VALIDATED = 16;
                    iDataSource = 14;
                }
                else
                {
                    iADSA_VALIDATED = 4;
                    iDataSource = 2;
                }

                int LBOUND = csvLines.GetLowerBound(0);
                int UBOUND = csvLines.GetUpperBound(0);
                short TmStpSetIdx = AOLSystemHelper.GetCfgTimeStampIndex("Tags_ADSAValidated");
                string Cmd;
                string[] csvFlds;
                string sTagName;
                string sDS;

                for (int i = LBOUND + 1; i <= UBOUND; i++)
                {
                    csvFlds = csvLines[i].Split('\t');
                    sTagName = csvFlds[1];
                    sDS = csvFlds[iDataSource];

                    // For XmlSheetApp, a line whose field 15 is not exactly "True" is skipped in
                    // both passes, so it is neither validated nor updated.
                    if ((xAppType == AOLAppTypeEnum.XmlSheetApp) && (csvFlds[15] != "True"))
                        continue;

                    // A new set is created on every pass, but it is kept only when the data source
                    // is new; otherwise the tag is added to the existing set.
                    HashSet<string> hsTagNames = new HashSet<string>();
                    if (!dicDSTagNames.ContainsKey(sDS))
                    {
                        hsTagNames.Add(sTagName);
                        dicDSTagNames.Add(sDS, hsTagNames);
                    }
                    else
                    {
                        hsTagNames = dicDSTagNames[sDS];
                        hsTagNames.Add(sTagName);
                        dicDSTagNames[sDS] = hsTagNames;
                    }
                }

                // The database and text are touched only if this call returned no error and no
                // cancel was requested.
                res = ValidateTagsFromDataSource(dicDSTagNames, ref xCallBackAgent, ref bCanceled, out hsValidatedTags);
                if ((res == "") & !bCanceled)
                {
                    for (int i = LBOUND + 1; i <= UBOUND; i++)
                    {
                        csvFlds = csvLines[i].Split('\t');
                        sTagName = csvFlds[1];

                        if ((xAppType == AOLAppTypeEnum.XmlSheetApp) && (csvFlds[15] != "True"))
                            continue;

                        // The result set holds tag names without their data source, so a name that
                        // matched in one source is marked validated on every line carrying that
                        // name.
                        if (!hsValidatedTags.Contains(sTagName))
                        {
                            csvFlds[iADSA_VALIDATED] = "False";
                            Cmd = "UPDATE Tags SET ADSAValidated = 1";
                        }
                        else
                        {
                            csvFlds[iADSA_VALIDATED] = "True";
                            Cmd = "UPDATE Tags SET ADSAValidated = 4";
                        }

                        long lTID;
                        // A non-numeric TID stops the second pass, and the caller's text is then
                        // left unchanged.
                        if (!long.TryParse(csvFlds[0], out lTID))
                        {
                            res = "Invalid TID: " + csvFlds[0];
                            break;
                        }
                        Cmd += " WHERE TID = " + lTID.ToString();
                        lock (m_cnCfgDBSQLLockObject)
                        {
                            res = SQLDBUtils.ExecuteNonQuery(GetCfgDBCn(), Cmd);
                        }
                        if (res.Length > 0)
                        {
                            break;
                        }

                        // The ADSA validation timestamp is refreshed after each successful row
                        // update.
                        AOLSystemHelper.SetCfgTimeStampByIndex(TmStpSetIdx, DateTime.Now.ToOADate());
                        csvLines[i] = string.Join("\t", csvFlds);
                    }
                    if (res.Length == 0)
                    {
                        sFileContent = string.Join("\r\n", csvLines);
                    }
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                res = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (res.Length > 0)
            {
                res = res + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }

            return res;
        }

        /// <summary>
        /// Reads the current value of one tag. If the Setup.DisableCimio value is non-zero it only
        /// sets iRet to 1. Otherwise, when fPDBackupUsedForReading is 0 it reads through CIM-IO via
        /// SvrValidate, and in any other case it reads through the ADSA data source.
        /// </summary>
        public static string GetDCSValue(string TagName, short DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat, string sDataSource, bool bUseDSForOnline, float fPDBackupUsedForReading, ref float Value, ref string CValue, ref short Qual, ref short iRet, ref string sMisc)
        {
            string Cmd = string.Empty;
            string errMsg = string.Empty;
            string Desc = string.Empty;
            object val = DBNull.Value;
            try
            {
                string CmdText = "SELECT DisableCimio FROM Setup";
                lock (m_cnCfgDBSQLLockObject)
                {
                    Cmd = AOLUtils.SQLDBUtils.GetConfigInfo(GetCfgDBCn(), CmdText, out val);
                }
                if (Cmd.Length == 0)
                {
                    // A null DisableCimio value is reported as a failure to retrieve the setting.
                    if (val == DBNull.Value)
                    {
                        Cmd = string.Format(AOLLocalization.Properties.Resources.FailedToRetrieveValueFor, "DisableCimio");
                    }
                    else if (Convert.ToInt16(val) != 0)
                    {
                        iRet = 1;
                    }
                    else if (fPDBackupUsedForReading == 0.0f)
                    {
                        // Null format and unit are replaced with "NN" and two spaces before the
                        // CIM-IO lookup.
                        if (CIMIOFormat == null)
                        {
                            CIMIOFormat = "NN";
                        }
                        if (CIMIOUnit == null)
                        {
                            CIMIOUnit = "  ";
                        }
                        // The lookup runs with iValOnly 1, so description and units are not
                        // requested. Its message lands in Cmd through sErrMsg, but its numeric
                        // result is not returned, so a -2 lookup error leaves Cmd empty and shows
                        // only in the default Value and Qual.
                        SvrValidate(1, TagName, DataType, CIMIODevice, CIMIOSource, CIMIOUnit, CIMIOFormat, ref Desc, ref errMsg, ref Value, ref CValue, ref Qual, ref Cmd);
                    }
                    else if (string.IsNullOrEmpty(sDataSource) || (string.Compare(sDataSource, "None", true) == 0))
                    {
                        Cmd = AOLLocalization.Properties.Resources.ADSADataSourceIsNotSpecifiedThereforeProcessDataCannotBeUsedAsBackup;
                    }
                    else if (!bUseDSForOnline)
                    {
                        Cmd = AOLLocalization.Properties.Resources.ADSADataSourceIsNotUsedForOnlineThereforeProcessDataCannotBeUsedAsBackup;
                    }
                    else
                    {
                        // The data source is trimmed and upper-cased, and the numeric DataType is
                        // cast directly to TagDataType for the read.
                        Cmd = PDUtils.ReadCurrentValue(sDataSource.Trim().ToUpper(), TagName, (TagDataType)DataType, out Value, out CValue, out Qual);
                    }
                }
            }
            catch (Exception exception1)
            {
                Exception exception = exception1;
                Cmd = exception.Message + "\r\n" + exception.StackTrace;
            }
            if (Cmd.Length > 0)
            {
                Cmd = Cmd + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return Cmd;
        }
    }
}

/*
 * Writes named time stamps into the run-information database and detaches that database, sharing
 * one lazily opened connection, m_cnRunInfoDBSQL, with SQLDBUtils, which opens it in
 * CreateRunInfoDB and records attached files in m_dicDataFileDBName.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace AOLUtils
{
    // The project's run-information database (TagVals, TagValsTemp, time stamps).
    public static class RunInfoDBUtils
    {
        public static SqlConnection m_cnRunInfoDBSQL = null;

        public static string SetTimeStamp(string sName)
        {
            string sRet = "";
            try
            {
                // The first call creates the database if needed and opens the shared connection
                // through SQLDBUtils.CreateRunInfoDB; a failure there skips the write and returns
                // its message.
                if (m_cnRunInfoDBSQL == null)
                {
                    sRet = SQLDBUtils.CreateRunInfoDB(AppContentBase.ProjectName, AppContentBase.ProjectTopDir);
                    if (sRet != "") goto Done;
                }
                string sName2 = StringUtils.ToDBReadyString(sName);
                string sTS = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                // Update then insert: when no XFileTimeStamp row has this name the UPDATE affects
                // 0 rows and a new row is added with NumVar 0; the time stamp text is
                // invariant-culture with milliseconds.
                sRet = SQLDBUtils.ExecuteNonQuery(m_cnRunInfoDBSQL, "UPDATE XFileTimeStamp SET [TimeStamp] = '" + sTS + "' WHERE Name = '" + sName2 + "'", out int n);
                if (sRet == "" && n == 0)
                    sRet = SQLDBUtils.ExecuteNonQuery(m_cnRunInfoDBSQL, "INSERT INTO XFileTimeStamp (Name, [TimeStamp], NumVar) VALUES ('" + sName2 + "', '" + sTS + "', 0)");
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            return sRet;
        }

        public static string DetachRunInfoDBIfAttached(string sProjectPath, string sProjectName, out bool bAttached, out bool bDetached, out bool bDeleted)
        {
            bAttached = false;
            bDetached = false;
            bDeleted = false;
            string sRet = "";
            try
            {
                string sFile = Path.Combine(sProjectPath, FileNames.RunInfoDataFileName);
                // Attached means present in SQLDBUtils' registry under the file's full path,
                // checked under the same lock the registry's writers take; when absent nothing is
                // closed and all flags stay false.
                lock (SQLDBUtils.m_dicDataFileDBName) bAttached = SQLDBUtils.m_dicDataFileDBName.ContainsKey(Path.GetFullPath(sFile));
                if (!bAttached) goto Done;
                // The shared connection is closed, disposed and set to null before detaching, so
                // the next SetTimeStamp reopens it through CreateRunInfoDB.
                SQLDBUtils.CloseDBConnection(ref m_cnRunInfoDBSQL, true);
                sRet = SQLDBUtils.DetachDBAfterCNClosureAndConfirmByProjectNameDataFilePathName(sProjectName, sFile);
                bDetached = sRet == "";
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            return sRet;
        }
    }
}

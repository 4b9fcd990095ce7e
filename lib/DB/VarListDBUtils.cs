/*
 * Lets only one thread at a time use a given variable-list database file. A caller gets a
 * connection only after adding the file's path to a shared set. Other callers for the same path
 * wait on that set's monitor until UnlockVarListDB removes the path and wakes them. Paths compare
 * case-insensitively. A caller that gets bLocked true must later call UnlockVarListDB with the
 * same path, even if the connection failed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

namespace AOLUtils
{
    // The model variable-list databases: one thread at a time per database file.
    public static class VarListDBUtils
    {
        /// <summary>
        /// Holds the paths now in use. It is also the monitor both methods lock, wait and pulse on,
        /// so every access goes through lock on it.
        /// </summary>
        public static HashSet<string> m_hsLockedVarListDB = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Total time in milliseconds that ConnectToVarListDB waits for a busy path before it
        /// returns the busy message.
        /// </summary>
        public static int m_LockTimeoutMS = 60000;

        public static string ConnectToVarListDB(string sProjectName, string sVarListDBPathName, out bool bLocked, out SqlConnection cn)
        {
            string sRet = "";
            bLocked = false;
            cn = null;
            try
            {
                // A missing file returns here before any locking, so bLocked stays false and
                // nothing needs unlocking.
                if (!File.Exists(sVarListDBPathName))
                    return string.Format(AOLLocalization.Properties.Resources.DoesNotExistOnServerMachine, sVarListDBPathName);
                lock (m_hsLockedVarListDB)
                {
                    // The deadline is fixed once, so repeated wakeups share one budget. If woken
                    // after 20000 ms and the path is still held, the next wait gets about 40000
                    // ms.
                    DateTime dtEnd = DateTime.Now.AddMilliseconds(m_LockTimeoutMS);
                    // This is a loop because PulseAll wakes waiters for every path, and another
                    // waiter may take this path first.
                    while (m_hsLockedVarListDB.Contains(sVarListDBPathName))
                    {
                        int iLeft = (int)(dtEnd - DateTime.Now).TotalMilliseconds;
                        // Wait gives up the lock while waiting and returns false on timeout.
                        if (iLeft <= 0 || !Monitor.Wait(m_hsLockedVarListDB, iLeft))
                            return AOLLocalization.Properties.Resources.ConfigurationServerIsBusyPleaseTryAgainLater;
                    }
                    m_hsLockedVarListDB.Add(sVarListDBPathName);
                    // This is set right after Add and before connecting, so a caller whose
                    // connection fails or throws still knows it must unlock.
                    bLocked = true;
                }
                sRet = SQLDBUtils.ConnectToDBByProjectNameDataFilePathName(sProjectName, sVarListDBPathName, out cn);
            }
            catch (Exception ex)
            {
                sRet = ex.Message + "\r\n" + ex.StackTrace;
            }
            return sRet;
        }

        public static void UnlockVarListDB(string sVarListDBPathName)
        {
            lock (m_hsLockedVarListDB)
            {
                // Removing a path that is not held does nothing.
                m_hsLockedVarListDB.Remove(sVarListDBPathName);
                // Every waiter is woken because one set serves all paths, and each rechecks its
                // own path.
                Monitor.PulseAll(m_hsLockedVarListDB);
            }
        }
    }
}

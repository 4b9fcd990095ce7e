using System;
using System.Diagnostics;

namespace AOLUtils
{
    // The client's object registered with the configuration service (StartConfig); the service polls StillAlife.
    // Reached in the client's process (PID): once that process is gone the call fails, as a remote call to it would.
    public class AOLClientForConfig : MarshalByRefObject
    {
        public int PID { get; set; } = Environment.ProcessId;

        public bool StillAlife()
        {
            try
            {
                if (!Process.GetProcessById(PID).HasExited) return true;
            }
            catch (ArgumentException)
            {
            }
            throw new InvalidOperationException("The client (process " + PID + ") does not answer.");
        }
    }
}

using System;
using System.Diagnostics;

namespace AOLUtils
{
    // The client's object registered with the configuration service (StartConfig); the service polls StillAlife.
    public class AOLClientForConfig : MarshalByRefObject
    {
        public int PID { get; set; } = Environment.ProcessId;

        public bool StillAlife()
        {
            try
            {
                return !Process.GetProcessById(PID).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using AOLUtils;

namespace AOLServiceDLL
{
    // The service's singleton that the configuration service reaches at "tcp://host:port/AOLService".
    // Kept in an in-process registry (by port and name) in place of .NET Remoting.
    public class TheAOLDCOM : MarshalByRefObject
    {
        private static readonly Dictionary<string, TheAOLDCOM> m_dicRegistered = new Dictionary<string, TheAOLDCOM>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, IAOLConfig> m_dicCfgObj = new Dictionary<string, IAOLConfig>(StringComparer.OrdinalIgnoreCase);

        public CultureInfo ServerUICulture { get; set; } = CultureInfo.CurrentUICulture;

        public void SetCfgObj(string sProjectName, ref IAOLConfig oCfgObj)
        {
            lock (m_dicCfgObj) m_dicCfgObj[sProjectName] = oCfgObj;
        }

        // The service side: offer oDCOM at port iTCPPort under sObjectUri (as RegisterWellKnownServiceType did).
        public static void Register(TheAOLDCOM oDCOM, long iTCPPort, string sObjectUri)
        {
            lock (m_dicRegistered) m_dicRegistered[iTCPPort + "/" + sObjectUri] = oDCOM;
        }

        // Stands for Activator.GetObject: the object registered for the url's port and name on this machine, or null.
        public static object GetObject(Type oType, string sUrl)
        {
            Uri oUri = new Uri(sUrl);
            TheAOLDCOM oDCOM = null;
            if (oUri.IsLoopback || string.Equals(oUri.Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                lock (m_dicRegistered) m_dicRegistered.TryGetValue(oUri.Port + "/" + oUri.AbsolutePath.Trim('/'), out oDCOM);
            return oType.IsInstanceOfType(oDCOM) ? oDCOM : null;
        }
    }
}

/*
 * Resolves a host name through DNS and returns an error text, or "" with the address in the out
 * parameter.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace AOLUtils
{
    public static class NetUtils
    {
        // IPv4 address (else the first address) of a server name.
        public static string GetIPAddressByServerName(string sServerName, out string sIPAddress)
        {
            sIPAddress = "";
            try
            {
                IPAddress[] arr = Dns.GetHostAddresses(sServerName);
                // An IPv4 address wins over any IPv6 one, and an empty result gives the NotFound
                // text.
                IPAddress ip = arr.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? arr.FirstOrDefault();
                if (ip == null)
                    return string.Format(AOLLocalization.Properties.Resources.NotFound, sServerName);
                sIPAddress = ip.ToString();
            }
            catch (Exception ex)
            {
                // A resolution failure returns the exception message and leaves sIPAddress empty.
                return ex.Message;
            }
            return "";
        }
    }
}

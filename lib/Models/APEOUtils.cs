using System;
using System.IO;
using APSERVERDLLLib;
using ASCClassLib380;
using AspenTech.CxSharp;

namespace AOLUtils
{
    public static class APEOUtils
    {
        // Runs the model's initialization script (one server command per line) on the loaded EO problem, then reads the
        // model's message flag (status, 0 = ok) and message text variables; the text goes to sLogFilePathName if given.
        public static string InvokeScriptDrvrForAPEO(IAPServerRte xServer, ASCSimulation xSimEng, string sOffDir, string sScriptName,
            string sMsgTextParamName, string sMsgFlagParamName, string sLogFilePathName, ref int iStatus)
        {
            string sMsg = "";
            try
            {
                iStatus = 0;
                foreach (string sLine in File.ReadAllLines(Path.Combine(sOffDir, sScriptName)))
                    xServer.ExecuteCommand(sLine);
                SimVariable vFlag = sMsgFlagParamName == "" ? null : xSimEng.Find(sMsgFlagParamName);
                if (vFlag != null) iStatus = (int)vFlag.NumericValue;
                SimVariable vText = sMsgTextParamName == "" ? null : xSimEng.Find(sMsgTextParamName);
                if (vText != null && iStatus != 0) sMsg = vText.Value;
            }
            catch (Exception ex)
            {
                iStatus = -1;
                sMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sMsg != "" && !string.IsNullOrEmpty(sLogFilePathName))
                File.AppendAllText(sLogFilePathName, sMsg + "\r\n");
            return sMsg;
        }
    }
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using AOLServiceDLL;
using Xunit;

public class ServiceTests
{
    // Two clients register (the second owns the project), client 9 is unknown to EndConfig, the second client's
    // process ends: the cycle drops it and its ownership; when the last client leaves the configuration shuts down.
    [Fact]
    public void CycleDropsAClientThatStopsAnswering()
    {
        string p = HostRun.NewProject();
        Process oGone = Process.Start("true");
        oGone.WaitForExit();
        string[] s = HostRun.Call(p, "StartConfig", "DOM", "alice", "PC1", Environment.ProcessId.ToString(), "false",
            "+", "StartConfig", "DOM", "bob", "PC2", oGone.Id.ToString(), "true", "+", "EndConfig", "9",
            "+", "NumberOfClients", "+", "CurrentOwner", "+", "StartCfgCycle", "+", "Wait", "17",
            "+", "NumberOfClients", "+", "CurrentOwner", "+", "GetProcInfo",
            "+", "EndConfig", "1", "+", "NumberOfClients", "+", "Initialized").Split(Environment.NewLine);
        Assert.Equal(new[] { "", "sClientID = 1", "", "sClientID = 2", "2", Path.Combine("DOM", "bob ON PC2").ToUpper(), "", "1", "", "" },
            s[..10]);
        Assert.Equal("sClients = Client name: PC1   PID: " + Environment.ProcessId, s[11]);
        Assert.Equal(new[] { "0", "False" }, s[12..14]);
    }

    // The service's object is reached at this machine's address when the service offers it at that port, and gets
    // the project's TheConfig; with no service there the code's message. The server's culture.
    [Fact]
    public void ConfigObjectSentToTheService()
    {
        string p = HostRun.NewProject();
        StringWriter w = new StringWriter();
        Assert.Equal(0, Host.Run(new[] { "-s", "18085", "-p", HostRun.Pw, p, "SendCfgObjToSvc", "18085", "x", "+", "GetServerCulture" }, w));
        string[] s = w.ToString().Split(Environment.NewLine);
        Assert.Equal(new[] { "", "oCfgObj = AOLConfigDLL.TheConfig", "", "sServerCulture = " + CultureInfo.CurrentCulture.Name }, s[..4]);
        TheAOLDCOM oSvc = (TheAOLDCOM)TheAOLDCOM.GetObject(typeof(TheAOLDCOM), "tcp://localhost:18085/AOLService");
        Assert.Equal("AOLConfigDLL.TheConfig", oSvc.m_dicCfgObj[Path.GetFileName(p)].GetType().FullName);
        Assert.StartsWith("Failed to create the singleton remote object.", HostRun.Call(p, "SendCfgObjToSvc", "18086", "x"));
    }
}

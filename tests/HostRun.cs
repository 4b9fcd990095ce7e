using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the host as a user would: one project folder, one member, its arguments; returns what it prints.
public static class HostRun
{
    public const string Pw = "pw";

    public static string NewProject()
    {
        // Each call makes a fresh, empty folder under <temp>/aoltest, named by 8 characters of a
        // new GUID.
        string s = Path.Combine(Path.GetTempPath(), "aoltest", Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(s);
        return s;
    }

    public static string Call(string sProject, string sMember, params string[] args)
    {
        StringWriter w = new StringWriter();
        string[] all = new string[args.Length + 4];
        // The host arguments are "-p", the password, the project folder and the member name, then
        // the member's own arguments.
        all[0] = "-p"; all[1] = Pw; all[2] = sProject; all[3] = sMember;
        args.CopyTo(all, 4);
        // Any nonzero exit fails the test, so errors are checked as printed text.
        Assert.Equal(0, Host.Run(all, w));
        return w.ToString();
    }
}

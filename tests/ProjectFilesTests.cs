/*
 * Exercises the host's file and folder members on a fresh project and checks both what they print
 * and what lands on disk. Members print nothing on success, which the tests check as an empty
 * trimmed output. Members that return values print name = value lines, which Val picks out. Paths
 * are either relative to the project, with forward slashes, or full paths, depending on the
 * member.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// Project files and folders, as the host runs them.
public class ProjectFilesTests
{
    /// <summary>
    /// Returns the text after "name = " on the first matching line, with a trailing carriage return
    /// removed. First throws if no line matches, which fails the test.
    /// </summary>
    static string Val(string sOut, string sName) =>
        sOut.Split('\n').Select(l => l.TrimEnd('\r')).First(l => l.StartsWith(sName + " = ")).Substring(sName.Length + 3);

    [Fact]
    public void FileContentIsWrittenReadSizedClearedAndDeleted()
    {
        string p = HostRun.NewProject();
        // The é checks that a non-ASCII character survives the round trip through the top-folder
        // file.
        Assert.Equal("", HostRun.Call(p, "PutFileContentToProjectTopDir", "notes.txt", "Feed é").Trim());
        Assert.Equal("Feed é", Val(HostRun.Call(p, "GetFileContentFromProjectTopDir", "notes.txt"), "sFileContent"));
        // The Forms subfolder does not exist yet and is created by the write.
        Assert.Equal("", HostRun.Call(p, "PutContentToProjFolder", "Forms/a.txt", "12345").Trim());
        Assert.Equal("12345", File.ReadAllText(Path.Combine(p, "Forms", "a.txt")));
        Assert.Contains("sFileContent = 12345", HostRun.Call(p, "GetFileContentWithEncoding", Path.Combine(p, "Forms", "a.txt"), "null"));
        // Five ASCII digits make a 5-byte file.
        Assert.Equal("5", Val(HostRun.Call(p, "GetFileDataSizeInProjFolder", "Forms/a.txt"), "sSize"));
        // dt must parse with the invariant culture and lie within a second of the file's own last
        // write time.
        DateTime dt = DateTime.Parse(Val(HostRun.Call(p, "GetFileDateTime", Path.Combine(p, "notes.txt")), "dt"), CultureInfo.InvariantCulture);
        Assert.True(Math.Abs((dt - File.GetLastWriteTime(Path.Combine(p, "notes.txt"))).TotalSeconds) < 1);
        Assert.Equal("True", Val(HostRun.Call(p, "FileExists", HostRun.Pw, "Forms/a.txt"), "bExists"));
        // Clearing keeps the file but leaves it 0 bytes long.
        Assert.Equal("", HostRun.Call(p, "ClearAFileInProjFolder", "Forms/a.txt").Trim());
        Assert.Equal(0, new FileInfo(Path.Combine(p, "Forms", "a.txt")).Length);
        Assert.Equal("", HostRun.Call(p, "DeleteAFileInProjFolder", "Forms/a.txt").Trim());
        Assert.Equal("", HostRun.Call(p, "DeleteFileIfExists", Path.Combine(p, "notes.txt")).Trim());
        Assert.Equal("False", Val(HostRun.Call(p, "FileExists", HostRun.Pw, "notes.txt"), "bExists"));
    }

    [Fact]
    public void FoldersAreListedCopiedCompletedAndDeleted()
    {
        string p = HostRun.NewProject();
        // Both levels, RawData and TagValues, are created in one call.
        Assert.Equal("", HostRun.Call(p, "CreateFolder", HostRun.Pw, "RawData/TagValues").Trim());
        Assert.Equal("True", Val(HostRun.Call(p, "FolderExists", HostRun.Pw, "RawData/TagValues"), "bExists"));
        HostRun.Call(p, "PutContentToProjFolder", "RawData/TagValues/FI101.txt", "1");
        HostRun.Call(p, "PutContentToProjFolder", "RawData/TagValues/old/TI102.txt", "22");
        string s = HostRun.Call(p, "GetFolderContents", Path.Combine(p, "RawData", "TagValues"), "false");
        // Folders come first: old is listed before FI101.txt, with types D and F in the same
        // order, and true restricts the list to files.
        Assert.Equal("old;FI101.txt", Val(s, "sNames"));
        Assert.Equal("D;F", Val(s, "sTypes"));
        Assert.Equal("FI101.txt", Val(HostRun.Call(p, "GetFolderContents", Path.Combine(p, "RawData", "TagValues"), "true"), "sNames"));
        s = HostRun.Call(p, "GetFileInfoInProjFolder", "RawData/TagValues");
        // Sizes and folder flags follow the same order, so old has size 0 and flag 1.
        Assert.Equal("0;1", Val(s, "sSizes"));
        Assert.Equal("1;0", Val(s, "sFolderFlags"));
        // Each comma-separated prefix matches one level case-insensitively, so raw, tagv and fi
        // lead to RawData/TagValues/FI101.txt.
        Assert.Equal(Path.Combine(p, "RawData", "TagValues", "FI101.txt"), HostRun.Call(p, "PathAutoComplete", "", "raw,tagv,fi").Trim());
        string sDes = Path.Combine(p, "Copy");
        // Names and types pair by position, and the D entry old is copied with its contents.
        Assert.Equal("", HostRun.Call(p, "CopyFilesAndFolders", "FI101.txt;old", "F;D", Path.Combine(p, "RawData", "TagValues"), sDes).Trim());
        Assert.Equal("22", File.ReadAllText(Path.Combine(sDes, "old", "TI102.txt")));
        // Only the files directly in the folder are deleted; the subfolder old stays.
        Assert.Equal("", HostRun.Call(p, "DeleteFilesInAFolder", "RawData/TagValues").Trim());
        Assert.Equal(new[] { "old" }, Directory.GetFileSystemEntries(Path.Combine(p, "RawData", "TagValues")).Select(Path.GetFileName));
        Assert.Equal("", HostRun.Call(p, "DeleteAFolder", "RawData").Trim());
        Assert.False(Directory.Exists(Path.Combine(p, "RawData")));
        // Both missing levels, a and b, are created.
        Assert.Equal("", HostRun.Call(p, "CheckDir", Path.Combine(p, "a", "b")).Trim());
        Assert.True(Directory.Exists(Path.Combine(p, "a", "b")));
    }

    [Fact]
    public void FilesAreMovedFromTheWorkFolderAndCopied()
    {
        string p = HostRun.NewProject();
        // The work folder belongs to this project. A file under its cli1 folder is what MoveFile
        // takes.
        string sWork = HostRun.Call(p, "AOLSysWorkDirModifiedProjectNameConfig").Trim();
        Directory.CreateDirectory(Path.Combine(sWork, "cli1"));
        File.WriteAllText(Path.Combine(sWork, "cli1", "up.txt"), "data");
        // Moves cli1/up.txt into the project's Forms folder as form.txt, and the source is gone
        // afterwards.
        Assert.Equal("", HostRun.Call(p, "MoveFile", HostRun.Pw, "cli1", "Forms", "up.txt", "form.txt").Trim());
        Assert.Equal("data", File.ReadAllText(Path.Combine(p, "Forms", "form.txt")));
        Assert.False(File.Exists(Path.Combine(sWork, "cli1", "up.txt")));
        string sSrc = Path.Combine(p, "Forms", "form.txt"), sDes = Path.Combine(p, "form2.txt");
        Assert.Equal("", HostRun.Call(p, "CopyFile", sSrc, sDes, "false").Trim());
        // With the overwrite flag false, a copy onto an existing file is refused with a message.
        // With it true, the copy succeeds.
        Assert.Contains("already exists", HostRun.Call(p, "CopyFile", sSrc, sDes, "false"));
        Assert.Equal("", HostRun.Call(p, "CopyFile", sSrc, sDes, "true").Trim());
    }

    [Fact]
    public void RTInfoIsSavedProcessInfoGivenAndDatabaseShrunk()
    {
        string p = HostRun.NewProject();
        // The run-time text goes to a file in the project's top folder, whose full name is
        // printed.
        string sFile = Val(HostRun.Call(p, "SaveRTInfo", "run time info"), "sRTInfoFName");
        Assert.Equal(p, Path.GetDirectoryName(sFile));
        Assert.Equal("run time info", File.ReadAllText(sFile));
        // Host.Run runs in the test process, so the printed ID is this process's ID.
        Assert.Equal(Environment.ProcessId.ToString(), Val(HostRun.Call(p, "GetProcInfo"), "sConfig"));
        string sDB = Path.Combine(p, "AOLConfig.mdf");
        // hex(randomblob(300000)) is SQLite and stores a 600000-character string, so the file
        // grows far beyond 300000 bytes.
        HostRun.Call(p, "ExecuteCommand", "INSERT INTO ChangeLogs (Change) SELECT hex(randomblob(300000))", "false", "", "");
        long lBig = new FileInfo(sDB).Length;
        HostRun.Call(p, "ExecuteCommand", "DELETE FROM ChangeLogs", "false", "", "");
        Assert.Equal("", HostRun.Call(p, "ToDotNetSize", HostRun.Pw).Trim());
        Assert.True(new FileInfo(sDB).Length < lBig - 300000);
    }

    [Fact]
    public void WrongPasswordAndMissingFilesAreAnswered()
    {
        string p = HostRun.NewProject();
        // Each of these five members must refuse a bad password before doing anything.
        foreach (string[] a in new[] { new[] { "FolderExists", "bad", "x" }, new[] { "CreateFolder", "bad", "x" }, new[] { "FileExists", "bad", "x" },
            new[] { "MoveFile", "bad", "a", "b", "c", "d" }, new[] { "ToDotNetSize", "bad" } })
            Assert.StartsWith("Invalid password.", HostRun.Call(p, a[0], a.Skip(1).ToArray()));
        // The refused CreateFolder left no folder behind.
        Assert.False(Directory.Exists(Path.Combine(p, "x")));
        Assert.Contains("possibly it does not exist", HostRun.Call(p, "GetFileContentFromProjectTopDir", "none.txt"));
        Assert.Contains("does not exist", HostRun.Call(p, "DeleteAFileInProjFolder", "none.txt"));
        Assert.Contains("does not exist", HostRun.Call(p, "ClearAFileInProjFolder", "none.txt"));
        // Clearing a missing file reports it rather than creating it.
        Assert.False(File.Exists(Path.Combine(p, "none.txt")));
        Assert.Contains("does not exist", HostRun.Call(p, "MoveFile", HostRun.Pw, "cli1", "Forms", "none.txt", "n.txt"));
        // Two names with one type do not pair, and the copy is refused.
        Assert.Contains("does not match", HostRun.Call(p, "CopyFilesAndFolders", "a;b", "F", p, Path.Combine(p, "c")));
        HostRun.Call(p, "PutContentToProjFolder", "Forms/f1.txt", "");
        HostRun.Call(p, "PutContentToProjFolder", "Forms/f2.txt", "");
        Assert.Equal("", HostRun.Call(p, "PathAutoComplete", "", "forms,f").Trim()); // two entries start with f
    }
}

/*
 * File and folder helpers that report failure as a localized error string and success as an empty
 * one. Text is read whole through GetFileContentWithEncoding and written through
 * PutFileContentWithEncoding, which first creates the target folder. The line-based edits read
 * with ReadLines, which splits on CRLF, filter or change the lines, and rewrite the whole file
 * with WriteLines. Folder listings and copies pass names and F/D types as parallel
 * semicolon-separated strings, so GetFolderContents, FilterFileFolderList and CopyFilesAndFolders
 * chain together. Project paths come from AppContentBase, and GetWholeDump and PutWholeDump join
 * table text files into one text and split it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AOLLocalization.Properties;

namespace AOLUtils
{
    public static class FileFolderUtils
    {
        /// <summary>
        /// Type codes in the parallel types lists; CopyFilesAndFolders copies any entry whose type
        /// is not the folder code as a file.
        /// </summary>
        private const string kFile = "F", kFolder = "D";
        /// <summary>
        /// LineHasField splits on both delimiters, so the line edits work on semicolon- and
        /// tab-delimited files alike.
        /// </summary>
        private static readonly char[] s_arrFieldDelimiters = { ';', '\t' };

        #region File content

        public static bool GetFileContent(string sPathName, out string sContent)
        {
            // Returns true only when the content was read; a byte-order mark in the file takes
            // precedence over Encoding.Default (see GetFileContentWithEncoding).
            return GetFileContentWithEncoding(sPathName, Encoding.Default, out sContent);
        }

        public static string GetFileContent(out string sContent, string sPathName)
        {
            // Performs the same read as the bool overload but returns the error text. The out
            // parameter comes first so that the two overloads have different signatures.
            return GetFileContentWithEncoding(Encoding.Default, sPathName, out sContent);
        }

        public static bool GetFileContentWithEncoding(string sPathName, Encoding xEncoding, out string sContent)
        {
            // Wraps the string-returning overload; any error text becomes false and is lost.
            return GetFileContentWithEncoding(xEncoding, sPathName, out sContent) == "";
        }

        public static string GetFileContentWithEncoding(Encoding xEncoding, string sPathName, out string sContent)
        {
            // The content stays empty on any failure, so a caller that ignores the result reads an
            // empty text.
            sContent = "";
            if (!File.Exists(sPathName))
                return string.Format(Resources.FileDoesNotExist, sPathName);
            try
            {
                // The whole file is read into memory before decoding, so the encoding check below
                // can look at every byte.
                byte[] arrByte = File.ReadAllBytes(sPathName);
                // a UTF-16 file asked for but none there (no byte-order mark, no zero byte): the text is UTF-8
                if (xEncoding is UnicodeEncoding && Array.IndexOf(arrByte, (byte)0) < 0 && !(arrByte.Length > 1 && arrByte[0] == 0xFF && arrByte[1] == 0xFE)) xEncoding = Encoding.UTF8;
                // With detection on, a byte-order mark at the start overrides xEncoding, so files
                // with a UTF-8, UTF-16 or UTF-32 mark decode by that mark whatever encoding was
                // asked for.
                using (StreamReader sr = new StreamReader(new MemoryStream(arrByte), xEncoding, true))
                    sContent = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                return string.Format(Resources.FailedToGetContentFromFile, sPathName) + " " + ex.Message;
            }
            return "";
        }

        public static string PutFileContent(string sPathName, string sContent)
        {
            return PutFileContentWithEncoding(sPathName, Encoding.Default, sContent);
        }

        public static string PutFileContentWithEncoding(string sPathName, Encoding xEncoding, string sContent)
        {
            try
            {
                // GetFullPath comes first so that a bare file name resolves to the current folder;
                // GetDirectoryName of a bare name is empty, and CheckDir refuses an empty path.
                string sErr = CheckDir(Path.GetDirectoryName(Path.GetFullPath(sPathName)));
                if (sErr != "")
                    return sErr;
                // Null content writes an empty file. The encoding's preamble, if it has one, is
                // written first, and an existing file is replaced.
                File.WriteAllText(sPathName, sContent ?? "", xEncoding);
            }
            catch (Exception ex)
            {
                return string.Format(Resources.FailedToWriteToFile, sPathName) + " " + ex.Message;
            }
            return "";
        }

        // Waits up to iSeconds for a file just written to show up.
        public static string EnsureFileExists(string sPathName, int iSeconds)
        {
            // Polls every 100 ms, at most iSeconds * 10 times; 3 s means up to 30 sleeps. Zero or
            // negative seconds check once without waiting.
            for (int i = 0; i < iSeconds * 10 && !File.Exists(sPathName); i++)
                System.Threading.Thread.Sleep(100);
            return File.Exists(sPathName) ? "" : string.Format(Resources.FileDoesNotExist, sPathName);
        }

        public static string ClearAFile(string sPathName)
        {
            // Only an existing file is emptied; a missing one is reported, not created.
            return File.Exists(sPathName) ? PutFileContent(sPathName, "") : string.Format(Resources.FileDoesNotExist, sPathName);
        }

        private static string[] ReadLines(string sPathName, out string sErr)
        {
            sErr = GetFileContent(out string sContent, sPathName);
            // Splits on CRLF only. A file ending in CRLF gives a trailing empty line, an empty
            // file gives one empty line, and a file with bare LF breaks comes back as a single
            // line. Returns null on error.
            return sErr != "" ? null : sContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.None);
        }

        // A file of the folder by name, its case ignored as on the product's file system.
        public static string FileInFolder(string sFolder, string sFileName)
        {
            string s = Path.Combine(sFolder, sFileName);
            // The exact path wins. Otherwise the first entry whose name matches with case ignored
            // is used, and the combined path is returned when nothing matches or the folder is
            // missing.
            return File.Exists(s) || !Directory.Exists(sFolder) ? s
                : Directory.EnumerateFiles(sFolder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), sFileName, StringComparison.OrdinalIgnoreCase)) ?? s;
        }

        private static string WriteLines(string sPathName, IEnumerable<string> lines)
        {
            // Joins with CRLF and adds no final break. Lines from ReadLines keep their trailing
            // empty line and so round-trip unchanged; callers that build a new list append an
            // empty string to end the file with CRLF.
            return PutFileContent(sPathName, string.Join(AOLConstants.StringArrayNewLine[0], lines));
        }

        private static bool LineHasField(string sLine, HashSet<string> hs, bool bFirstFieldOnly)
        {
            string[] arr = sLine.Split(s_arrFieldDelimiters);
            // Fields are trimmed and compared exactly, case included, by the set's default
            // comparer. Split always returns at least one element, so arr[0] exists even for an
            // empty line.
            return bFirstFieldOnly ? hs.Contains(arr[0].Trim()) : arr.Any(f => hs.Contains(f.Trim()));
        }

        // Removes the lines that hold one of arrContent as a field.
        public static string DeleteMultiContent(string sPathName, string[] arrContent)
        {
            string[] lines = ReadLines(sPathName, out string sErr);
            if (sErr != "")
                return sErr;
            // An empty string in arrContent also removes every empty line, since an empty line's
            // single field is empty.
            HashSet<string> hs = new HashSet<string>(arrContent);
            return WriteLines(sPathName, lines.Where(l => !LineHasField(l, hs, false)));
        }

        // Keeps the first iHeaderLines lines and the lines whose key field (the first one, or any when
        // bKeyIsFirstField is false) is one of arrContent; deletes the rest.
        public static string KeepMultiContentAndDeleteTheRest(string sPathName, int iHeaderLines, bool bKeyIsFirstField, string[] arrContent)
        {
            string[] lines = ReadLines(sPathName, out string sErr);
            if (sErr != "")
                return sErr;
            HashSet<string> hs = new HashSet<string>(arrContent);
            // Empty lines are kept as well as the header lines, so blank separators and the final
            // line break survive. Example: with iHeaderLines 2 and arrContent T1, the lines h1,
            // h2, T1;5, T2;6 and a final empty line keep h1, h2, T1;5 and the empty line.
            return WriteLines(sPathName, lines.Where((l, i) => i < iHeaderLines || l.Length == 0 || LineHasField(l, hs, bKeyIsFirstField)));
        }

        #endregion

        #region Files and folders

        public static string GetNameFromPathName(string sPathName)
        {
            // Trailing separators are trimmed first, so a folder path gives its last folder name
            // instead of an empty string; null gives an empty string.
            return Path.GetFileName((sPathName ?? "").TrimEnd('\\', '/'));
        }

        // Creates the folder (and its parents) when missing.
        public static string CheckDir(string sFolderPathName)
        {
            try
            {
                // An empty path is refused as a missing folder. CreateDirectory does nothing for
                // an existing folder, so this also works as an existence check.
                if (string.IsNullOrEmpty(sFolderPathName))
                    return string.Format(Resources.FolderDoesNotExist, sFolderPathName);
                Directory.CreateDirectory(sFolderPathName);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        public static string DeleteAFile(string sPathName)
        {
            // Unlike DeleteFileIfExists, this treats a missing file as an error.
            if (!File.Exists(sPathName))
                return string.Format(Resources.FileDoesNotExist, sPathName);
            return DeleteFileIfExists(sPathName);
        }

        public static string DeleteFileIfExists(string sPathName)
        {
            try
            {
                if (File.Exists(sPathName))
                {
                    // The attributes are reset first because File.Delete fails on a read-only
                    // file.
                    File.SetAttributes(sPathName, FileAttributes.Normal);
                    File.Delete(sPathName);
                }
            }
            catch (Exception ex)
            {
                return string.Format(Resources.ErrorEncounteredWhileDeletingFile, sPathName) + " " + ex.Message;
            }
            return "";
        }

        public static string DeleteFilesInAFolder(string sFolder)
        {
            if (!Directory.Exists(sFolder))
                return string.Format(Resources.FolderDoesNotExist, sFolder);
            // Stops at the first file that cannot be deleted, leaving the files before it already
            // deleted; sub-folders and the folder itself remain.
            foreach (string f in Directory.GetFiles(sFolder))
            {
                string sErr = DeleteFileIfExists(f);
                if (sErr != "")
                    return sErr;
            }
            return "";
        }

        public static string DeleteAFolder(string sFolder)
        {
            try
            {
                // Deletes recursively; a missing folder counts as deleted.
                if (Directory.Exists(sFolder))
                    Directory.Delete(sFolder, true);
            }
            catch (Exception ex)
            {
                return string.Format(Resources.TheFolderCannotBeDeletedPleaseDeleteItManually, ex.Message);
            }
            return "";
        }

        // A SQL database: the data file and its log file (same name, extension .ldf).
        public static string DeleteSQLDBFiles(string sDataFilePathName)
        {
            string sErr = DeleteFileIfExists(sDataFilePathName);
            // The log file is tried only when the data file was deleted or was absent; a missing
            // log file is not an error.
            return sErr != "" ? sErr : DeleteFileIfExists(Path.ChangeExtension(sDataFilePathName, ".ldf"));
        }

        // Temporary files the Aspen Plus engine leaves in a model folder; true when some could not be deleted yet.
        public static bool DelAPFiles(string sFolder)
        {
            bool bLeft = false;
            if (!Directory.Exists(sFolder))
                return false;
            // Goes on past files that cannot be deleted, since their result only sets the flag; a
            // missing folder returns false.
            foreach (string sPattern in new[] { "*.his", "*.his.txt", "*.tmp", "*.lock" })
                foreach (string f in Directory.GetFiles(sFolder, sPattern))
                    bLeft |= DeleteFileIfExists(f) != "";
            return bLeft;
        }

        public static string MoveFile(string sSrcTop, string sDesTop, string sSrcDir, string sDesDir, string sSrcFileName, string sDesFileName)
        {
            // Path.Combine skips empty parts and restarts at a rooted one, so an empty sub-folder
            // name, or a full path in a later part, still yields a usable path.
            string sSrc = Path.Combine(sSrcTop, sSrcDir, sSrcFileName), sDes = Path.Combine(sDesTop, sDesDir, sDesFileName);
            try
            {
                if (!File.Exists(sSrc))
                    return string.Format(Resources.FileDoesNotExist, sSrc);
                string sErr = CheckDir(Path.GetDirectoryName(sDes));
                if (sErr != "")
                    return sErr;
                // Overwrites an existing destination file.
                File.Move(sSrc, sDes, true);
            }
            catch (Exception ex)
            {
                return string.Format(Resources.ErrorEncounteredWhileRenamingFileTo, sSrc, sDes) + " " + ex.Message;
            }
            return "";
        }

        // Names (semicolon-separated) and types (F file, D folder) of what a folder holds; sub-folders left out when bIgnoreSubFolder.
        public static string GetFolderContents(string sFolder, out string sNames, out string sTypes, bool bIgnoreSubFolder)
        {
            sNames = sTypes = "";
            if (!Directory.Exists(sFolder))
                return string.Format(Resources.FolderDoesNotExist, sFolder);
            List<string> lstNames = new List<string>(), lstTypes = new List<string>();
            // Folders come first, then files, each sorted with the default string comparer. For a
            // folder with sub-folder A and files b.txt and c.inp, sNames is A;b.txt;c.inp and
            // sTypes is D;F;F. An empty folder gives two empty strings.
            if (!bIgnoreSubFolder)
                foreach (string d in Directory.GetDirectories(sFolder).OrderBy(s => s))
                {
                    lstNames.Add(Path.GetFileName(d));
                    lstTypes.Add(kFolder);
                }
            foreach (string f in Directory.GetFiles(sFolder).OrderBy(s => s))
            {
                lstNames.Add(Path.GetFileName(f));
                lstTypes.Add(kFile);
            }
            sNames = string.Join(AOLConstants.StringSemicolon, lstNames);
            sTypes = string.Join(AOLConstants.StringSemicolon, lstTypes);
            return "";
        }

        // Names, sizes, extensions, modification dates and folder flags (1/0), semicolon-separated.
        public static string GetFolderContentsEx(string sFolder, out string sNames, out string sSizes, out string sTypes, out string sDates, out string sFolderFlags)
        {
            sNames = sSizes = sTypes = sDates = sFolderFlags = "";
            if (!Directory.Exists(sFolder))
                return string.Format(Resources.FolderDoesNotExist, sFolder);
            // False sorts before true, so folders come first, then entries are ordered by name.
            // Folders get size 0; sizes use invariant digits, and dates use the en-US format.
            List<FileSystemInfo> lst = new DirectoryInfo(sFolder).GetFileSystemInfos().OrderBy(i => !(i is DirectoryInfo)).ThenBy(i => i.Name).ToList();
            sNames = string.Join(AOLConstants.StringSemicolon, lst.Select(i => i.Name));
            sSizes = string.Join(AOLConstants.StringSemicolon, lst.Select(i => i is FileInfo fi ? fi.Length.ToString(CultureInfo.InvariantCulture) : "0"));
            sTypes = string.Join(AOLConstants.StringSemicolon, lst.Select(i => i.Extension));
            sDates = string.Join(AOLConstants.StringSemicolon, lst.Select(i => i.LastWriteTime.ToString(AOLConstants.Culture_enUS)));
            sFolderFlags = string.Join(AOLConstants.StringSemicolon, lst.Select(i => i is DirectoryInfo ? "1" : "0"));
            return "";
        }

        // Keeps (or, when bExclude, drops) the entries named in sFilter (semicolon-separated, wildcards allowed).
        public static string FilterFileFolderList(string sFilter, bool bExclude, ref string sNames, ref string sTypes)
        {
            // Filter parts are trimmed and empty ones dropped. With no parts nothing matches, so
            // every entry is dropped when keeping and every entry is kept when excluding.
            string[] arrFilter = (sFilter ?? "").Split(AOLConstants.CharArraySemicolon, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            List<System.Text.RegularExpressions.Regex> lstRx = arrFilter.Select(f => { StringUtils.FilterToPattern(f, out string p); return new System.Text.RegularExpressions.Regex(p); }).ToList();
            string[] arrNames = sNames.Split(AOLConstants.CharArraySemicolon), arrTypes = sTypes.Split(AOLConstants.CharArraySemicolon);
            // Mismatched lists are left unchanged and reported.
            if (arrNames.Length != arrTypes.Length)
                return Resources.TagValueCountDoesNotMatch;
            // An entry stays when its match result differs from bExclude. Empty names are dropped
            // either way, which also turns an empty list into empty strings.
            List<int> lstKeep = Enumerable.Range(0, arrNames.Length).Where(i => arrNames[i] != "" && lstRx.Any(r => r.IsMatch(arrNames[i])) != bExclude).ToList();
            sNames = string.Join(AOLConstants.StringSemicolon, lstKeep.Select(i => arrNames[i]));
            sTypes = string.Join(AOLConstants.StringSemicolon, lstKeep.Select(i => arrTypes[i]));
            return "";
        }

        // Copies the listed files and folders (folders recursively) from sSrcDir to sDesDir.
        public static string CopyFilesAndFolders(string sNames, string sTypes, string sSrcDir, string sDesDir)
        {
            // Null lists become a single empty name, which the loop skips.
            string[] arrNames = (sNames ?? "").Split(AOLConstants.CharArraySemicolon), arrTypes = (sTypes ?? "").Split(AOLConstants.CharArraySemicolon);
            if (arrNames.Length != arrTypes.Length)
                return Resources.TagValueCountDoesNotMatch;
            // If the destination folder cannot be created, the loop never runs and that error is
            // returned.
            string sErr = CheckDir(sDesDir);
            try
            {
                // Stops at the first error; files already copied stay, and existing destination
                // files are overwritten.
                for (int i = 0; i < arrNames.Length && sErr == ""; i++)
                {
                    if (arrNames[i].Trim() == "")
                        continue;
                    string sSrc = Path.Combine(sSrcDir, arrNames[i]), sDes = Path.Combine(sDesDir, arrNames[i]);
                    if (arrTypes[i] == kFolder)
                        sErr = CopyFolder(sSrc, sDes);
                    else if (File.Exists(sSrc))
                        File.Copy(sSrc, sDes, true);
                    else
                        sErr = string.Format(Resources.FileDoesNotExist, sSrc);
                }
            }
            catch (Exception ex)
            {
                sErr = ex.Message;
            }
            return sErr;
        }

        private static string CopyFolder(string sSrc, string sDes)
        {
            // Exceptions from File.Copy here are not caught in this method, so they reach the
            // catch in CopyFilesAndFolders.
            if (!Directory.Exists(sSrc))
                return string.Format(Resources.FolderDoesNotExist, sSrc);
            Directory.CreateDirectory(sDes);
            foreach (string f in Directory.GetFiles(sSrc))
                File.Copy(f, Path.Combine(sDes, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(sSrc))
            {
                string sErr = CopyFolder(d, Path.Combine(sDes, Path.GetFileName(d)));
                if (sErr != "")
                    return sErr;
            }
            return "";
        }

        // The listed files and folders, and always the model file itself.
        public static string CopyFilesFoldersFromOfflineToOnline(string sModelName, string sOffDir, string sOnDir, string sNames, string sTypes)
        {
            string sModelFile = Path.GetFileName(sModelName);
            // sModelName may be a path; only its file name is compared, with case ignored, and it
            // is added as a file only when it exists in sOffDir. Example: sNames a.txt and sTypes
            // F, with model.bkp present, give a.txt;model.bkp and F;F.
            if (!sNames.Split(AOLConstants.CharArraySemicolon).Contains(sModelFile, StringComparer.OrdinalIgnoreCase) && File.Exists(Path.Combine(sOffDir, sModelFile)))
            {
                sNames = sNames.Length == 0 ? sModelFile : sNames + AOLConstants.StringSemicolon + sModelFile;
                sTypes = sTypes.Length == 0 ? kFile : sTypes + AOLConstants.StringSemicolon + kFile;
            }
            return CopyFilesAndFolders(sNames, sTypes, sOffDir, sOnDir);
        }

        // Completes each part of a path under sTopDir to the one existing entry that starts with it (ignoring case).
        public static string PathAutoComplete(string sTopDir, params string[] arrParts)
        {
            string sPath = sTopDir;
            foreach (string sPart in arrParts)
            {
                // Every part except the last must lead to a folder; otherwise the result is empty.
                if (!Directory.Exists(sPath))
                    return "";
                string sExact = Path.Combine(sPath, sPart);
                if (File.Exists(sExact) || Directory.Exists(sExact))
                {
                    sPath = sExact;
                    continue;
                }
                // Without an exact entry, a part completes only when exactly one entry starts with
                // it. In a folder holding only Data2, the part Data gives Data2; in a folder
                // holding Data2 and Data3, it gives an empty string.
                string[] arr = Directory.GetFileSystemEntries(sPath).Where(e => Path.GetFileName(e).StartsWith(sPart, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (arr.Length != 1)
                    return "";
                sPath = arr[0];
            }
            return sPath;
        }

        // Semicolon-separated names of the files of a folder that end with sSuffix.
        public static string GetFileList(string sFolder, string sSuffix, out string sFiles)
        {
            return GetFileListFromSuffixList(sFolder, new List<string> { sSuffix }, out sFiles);
        }

        public static string GetFileListFromSuffixList(string sFolder, List<string> lstSuffix, out string sFiles)
        {
            sFiles = "";
            if (!Directory.Exists(sFolder))
                return string.Format(Resources.FolderDoesNotExist, sFolder);
            // Suffixes must match the end of the name, with case ignored, so .x takes a.X but not
            // a.xml. The names are sorted and joined; the result is empty when none match.
            sFiles = string.Join(AOLConstants.StringSemicolon, Directory.GetFiles(sFolder).Select(Path.GetFileName)
                .Where(n => lstSuffix.Any(s => n.EndsWith(s, StringComparison.OrdinalIgnoreCase))).OrderBy(n => n));
            return "";
        }

        public static string GetFileNameListWOExt(string sFolder, string sPattern, out List<string> lstNames)
        {
            lstNames = new List<string>();
            // A missing folder gives an empty list without error, unlike GetFileList; sPattern
            // uses the wildcards of Directory.GetFiles.
            if (!Directory.Exists(sFolder))
                return "";
            lstNames = Directory.GetFiles(sFolder, sPattern).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList();
            return "";
        }

        public static string GetSubfolderList(string sFolder, out List<string> lstNames)
        {
            lstNames = new List<string>();
            if (!Directory.Exists(sFolder))
                return "";
            lstNames = Directory.GetDirectories(sFolder).Select(Path.GetFileName).OrderBy(n => n).ToList();
            return "";
        }

        public static string GetFileDataSize(string sPathName, out string sDate, out string sSize)
        {
            sDate = sSize = "";
            if (!File.Exists(sPathName))
                return string.Format(Resources.FileDoesNotExist, sPathName);
            FileInfo fi = new FileInfo(sPathName);
            // The modification time is local and in en-US format; the size is in bytes, written
            // with invariant digits.
            sDate = fi.LastWriteTime.ToString(AOLConstants.Culture_enUS);
            sSize = fi.Length.ToString(CultureInfo.InvariantCulture);
            return "";
        }

        public static string GetFileDateTime(string sPathName, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (!File.Exists(sPathName))
                return string.Format(Resources.FileDoesNotExist, sPathName);
            // Local time of the last write.
            dt = File.GetLastWriteTime(sPathName);
            return "";
        }

        public static string GetModifiedTime(string sPathName, out string sModifiedTime)
        {
            string sErr = GetFileDateTime(sPathName, out DateTime dt);
            sModifiedTime = sErr == "" ? dt.ToString(AOLConstants.Culture_enUS) : "";
            return sErr;
        }

        // Lines of a message file written after sPreviousMessage, when the file changed since dtLastFetch.
        public static string GetNewMessage(string sPathName, string sPreviousMessage, ref DateTime dtLastFetch, out List<string> lstMessage)
        {
            lstMessage = new List<string>();
            if (!File.Exists(sPathName))
                return "";
            DateTime dtWrite = File.GetLastWriteTime(sPathName);
            // Nothing is read when the file has not been written since the last fetch.
            if (dtWrite <= dtLastFetch)
                return "";
            string[] lines = ReadLines(sPathName, out string sErr);
            if (sErr != "")
                return sErr;
            // The previous message is searched for as a whole line, starting from the end; when it
            // is empty or not found, every line is new. Example: lines a, b, c and a final empty
            // line, with previous message b, give c, and dtLastFetch moves to the file's write
            // time.
            int iLast = string.IsNullOrEmpty(sPreviousMessage) ? -1 : Array.LastIndexOf(lines, sPreviousMessage);
            lstMessage = lines.Skip(iLast + 1).Where(l => l.Length > 0).ToList();
            dtLastFetch = dtWrite;
            return "";
        }

        // Time to let a simulator settle after opening a model: 10 s plus 2 s per MB of model file, at most 10 min.
        public static string GetSecondsToWaitAfterOpenedModelFileFromFileSize(string sModelFolder, string sModelName, out int iSeconds)
        {
            iSeconds = 0;
            string sFile = Path.Combine(sModelFolder, sModelName);
            if (!File.Exists(sFile))
                return string.Format(Resources.ModelFileDoesNotExist, sFile);
            // Integer arithmetic in bytes: a 5 MB file (5,242,880 bytes) gives 10 + 10,485,760 /
            // 1,048,576 = 20 s; a 300 MB file gives 610, which is capped at 600.
            iSeconds = (int)Math.Min(600, 10 + 2 * new FileInfo(sFile).Length / (1024 * 1024));
            return "";
        }

        #endregion

        #region Model files

        // Variable-list database of a model: <model>_<type>_VarList.mdf, the type telling the simulator and (Aspen Plus) SM or EO.
        public static string GetVarListDBName(short iModelType, short iAPRunType, string sModelName,
            out string sVarListDBBaseName, out string sVarListDBName, out string sVarListDBType)
        {
            sVarListDBName = sVarListDBType = "";
            string sErr = StringUtils.ModelNameToModelFolderName(sModelName, out sVarListDBBaseName);
            if (sErr != "")
                return sErr;
            // The type part follows the model type. Aspen Plus gives APEO for run type OnLine and
            // APSM otherwise; the HYSYS family gives HYSYS; any other type gives its enum member
            // name, so renaming a member renames the database file.
            switch ((ModelTypeEnum)iModelType)
            {
                case ModelTypeEnum.eAspenPlus: sVarListDBType = iAPRunType == (short)APlusRunType.OnLine ? "APEO" : "APSM"; break;
                case ModelTypeEnum.Hysys: case ModelTypeEnum.HysysHeatExchanger: case ModelTypeEnum.HYSYSDynamicModel: case ModelTypeEnum.eHybrid:
                case ModelTypeEnum.eFlowSheetType: case ModelTypeEnum.HEONormalModel: case ModelTypeEnum.HEODynamicModel: sVarListDBType = "HYSYS"; break;
                default: sVarListDBType = ((ModelTypeEnum)iModelType).ToString(); break;
            }
            // Example: model type 1, run type 2 and base name Plant give Plant_APEO_VarList.mdf.
            sVarListDBName = sVarListDBBaseName + "_" + sVarListDBType + "_VarList.mdf";
            return "";
        }

        // Baseline text file of a dynamic model in its online folder.
        public static string DynamicModelBaselineTextFilePathName(string sOnlineDir, string sModelName, out string sFilePathName)
        {
            sFilePathName = "";
            string sErr = StringUtils.ModelNameToModelFolderName(sModelName, out string sBase);
            if (sErr == "")
                sFilePathName = Path.Combine(sOnlineDir, sBase + "_Baseline.txt");
            return sErr;
        }

        /// <summary>
        /// Indexed by job number; index 0 is empty so that jobs start at 1.
        /// </summary>
        private static readonly string[] s_arrXTableName = { "", "VarList", "SSInput", "SSOutput", "DMC2Input", "DMC2Output", "ParEstInput",
            "ParEstOutput", "OptInput", "OptOutput", "RptOutput", "Treal" };

        public static string XTableName(int iJob)
        {
            // A job number out of range gives an empty name.
            return iJob > 0 && iJob < s_arrXTableName.Length ? s_arrXTableName[iJob] : "";
        }

        // X-file of a job for a step/feed/cleaning index: <table>_<step>_<feed>_<cln>.x, or treal<step>.p for job 11.
        public static void XFileName(short iJob, short iStepIndex, short iFeedIndex, short iClnType, string sPath, out string sFileName, out int iIndex)
        {
            iIndex = iJob;
            // Example: job 2, step 1, feed 0 and cleaning type 3 give SSInput_1_0_3.x under sPath;
            // job 11 with step 4 gives treal4.p. iIndex is simply the job number.
            sFileName = iJob == 11 ? Path.Combine(sPath, "treal" + iStepIndex.ToString() + ".p")
                : Path.Combine(sPath, XTableName(iJob) + "_" + iStepIndex + "_" + iFeedIndex + "_" + iClnType + AOLConstants.xFileExtension);
        }

        // Custom units in an Aspen Plus input file: lines of the CUSTOM-UOM paragraph such as
        //   PHYS-QTY=PRESSURE NEW-UNIT="MYPSI" UOM-SYSTEM=ENG MULTIPLIER=6894.76 OFFSET=0
        public static string ReadAllAspenPlusCustomUOMFromInpFile(string sInpFilePathName, out List<string> lstPhysicalType, out List<string> lstCustomUOM,
            out List<string> lstUOMSystem, out List<double> lstMultiplier, out List<double> lstOffset)
        {
            lstPhysicalType = new List<string>(); lstCustomUOM = new List<string>(); lstUOMSystem = new List<string>();
            lstMultiplier = new List<double>(); lstOffset = new List<double>();
            string[] lines = ReadLines(sInpFilePathName, out string sErr);
            if (sErr != "")
                return sErr;
            bool bIn = false;
            foreach (string sLine in lines)
            {
                // A line that starts in column one opens a paragraph, and only the CUSTOM-UOM
                // paragraph is read. Indented lines and blank lines do not change the state.
                if (sLine.Length > 0 && !char.IsWhiteSpace(sLine[0]))
                    bIn = sLine.Trim().Equals("CUSTOM-UOM", StringComparison.OrdinalIgnoreCase);
                else if (bIn && sLine.Contains('='))
                {
                    // Keywords are upper-case letters and hyphens. A value is either a quoted
                    // string, stored without its quotes, or a run of non-blank characters. For the
                    // line shown above this gives PRESSURE, MYPSI, ENG, 6894.76 and 0.
                    Dictionary<string, string> dic = System.Text.RegularExpressions.Regex.Matches(sLine, "([A-Z-]+)=(\"[^\"]*\"|\\S+)")
                        .ToDictionary(m => m.Groups[1].Value.ToUpperInvariant(), m => m.Groups[2].Value.Trim('"'));
                    // Lines lacking the quantity or the unit are skipped. A missing system,
                    // multiplier or offset defaults to empty, 1 and 0, which keeps the five lists
                    // the same length.
                    if (!dic.ContainsKey("PHYS-QTY") || !dic.ContainsKey("NEW-UNIT"))
                        continue;
                    lstPhysicalType.Add(dic["PHYS-QTY"]);
                    lstCustomUOM.Add(dic["NEW-UNIT"]);
                    lstUOMSystem.Add(dic.TryGetValue("UOM-SYSTEM", out string s) ? s : "");
                    lstMultiplier.Add(dic.TryGetValue("MULTIPLIER", out s) ? double.Parse(s, CultureInfo.InvariantCulture) : 1.0);
                    lstOffset.Add(dic.TryGetValue("OFFSET", out s) ? double.Parse(s, CultureInfo.InvariantCulture) : 0.0);
                }
            }
            return "";
        }

        // Process ids of the model files open in simulators: <topdir>/ModelProcessInfo.txt, lines "model path;pid".
        private static string ModelProcessInfoFile(string sTopDir) => Path.Combine(sTopDir, "ModelProcessInfo.txt");

        public static string SaveModelProcessInfo(string sTopDir, string sModelFilePathName, int iPID)
        {
            // Removing the model's old line first keeps one line per model file, holding the last
            // PID saved.
            string sErr = DeleteModelProcessInfo(sTopDir, sModelFilePathName);
            if (sErr != "")
                return sErr;
            try
            {
                // DeleteModelProcessInfo leaves the file ending in CRLF, so the new entry starts
                // on its own line.
                File.AppendAllText(ModelProcessInfoFile(sTopDir), sModelFilePathName + AOLConstants.StringSemicolon + iPID.ToString() + AOLConstants.StringArrayNewLine[0]);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        public static string DeleteModelProcessInfo(string sTopDir, string sModelFilePathName)
        {
            string sFile = ModelProcessInfoFile(sTopDir);
            if (!File.Exists(sFile))
                return "";
            string[] lines = ReadLines(sFile, out string sErr);
            // Lines are matched on their first field with case ignored. Empty lines are dropped
            // and one empty line is appended, so the rewritten file ends in CRLF.
            return sErr != "" ? sErr : WriteLines(sFile, lines.Where(l => l.Length > 0 && !l.Split(AOLConstants.CharArraySemicolon)[0].Equals(sModelFilePathName, StringComparison.OrdinalIgnoreCase)).Append(""));
        }

        // Renames the model (MID iMID, or any model when bIfOnlyOneModel) in the Models and Variables sections of
        // every model-run input and snapshot file of the project.
        public static string UpdateModelNameForModelRunInputsAndSnapshots(int iMID, string sOldModelName, string sNewModelName, bool bIfOnlyOneModel)
        {
            foreach (string sDir in new[] { "ModelRunInputs", "SnapShots" })
            {
                // Only the .txt files of the two project folders are read. Each file is rewritten
                // only when a row changed, and the first read or write error stops the whole run.
                string sFolder = Path.Combine(AppContentBase.ProjectPath, sDir);
                if (!Directory.Exists(sFolder))
                    continue;
                foreach (string sFile in Directory.GetFiles(sFolder, "*.txt"))
                {
                    string[] lines = ReadLines(sFile, out string sErr);
                    if (sErr != "")
                        return sErr;
                    bool bChanged = false;
                    int iMIDCol = -1, iNameCol = -1;
                    // Reset for each file. The Models section sets it to the name actually
                    // replaced, so the Variables rows renamed later in the same file belong to
                    // that model; this only works when the Models section comes before Variables.
                    string sOld = sOldModelName;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string[] arr = lines[i].Split(AOLConstants.CharArraySemicolon);
                        // A blank line ends a section, and the next non-blank line is taken as
                        // that section's header.
                        if (lines[i].Length == 0)
                            iMIDCol = iNameCol = -1;
                        else if (iNameCol < 0)
                        {
                            // A header needs a MID column. Without one, iNameCol stays -1, so each
                            // following line is tried as a header in turn and none of them is
                            // changed.
                            iMIDCol = Array.FindIndex(arr, f => f.Trim().Trim('"').Equals("MID", StringComparison.OrdinalIgnoreCase));
                            iNameCol = Array.FindIndex(arr, f => f.Trim().Trim('"').Equals("ModelName", StringComparison.OrdinalIgnoreCase));
                            // Variables: the MID column holds the model's name
                            iNameCol = iMIDCol < 0 ? -1 : iNameCol < 0 ? iMIDCol : iNameCol;
                        }
                        else if (arr.Length > Math.Max(iMIDCol, iNameCol))
                        {
                            // Only rows long enough to hold both columns reach here. A renamed row
                            // is rejoined with semicolons, and the new name is written as given.
                            string sName = arr[iNameCol].Trim();
                            bool bRename = iNameCol == iMIDCol // Variables: the rows of the model renamed in the Models section
                                ? bIfOnlyOneModel || sName.Equals(sOld, StringComparison.OrdinalIgnoreCase)
                                : (bIfOnlyOneModel || arr[iMIDCol].Trim() == iMID.ToString(CultureInfo.InvariantCulture))
                                    && (string.IsNullOrEmpty(sOldModelName) || sName.Equals(sOldModelName, StringComparison.OrdinalIgnoreCase));
                            if (!bRename)
                                continue;
                            if (iNameCol != iMIDCol) sOld = sName;
                            arr[iNameCol] = sNewModelName;
                            lines[i] = string.Join(AOLConstants.StringSemicolon, arr);
                            bChanged = true;
                        }
                    }
                    if (bChanged && (sErr = WriteLines(sFile, lines)) != "")
                        return sErr;
                }
            }
            return "";
        }

        #endregion

        #region Plant raw data and conditioned data

        // Raw data imported from Excel without steady-state detection: first line "<average period h>;<interval d>",
        // then the end time of each averaging interval (AOLTime.RawdataDTFormat).
        public static string Get_RawDataFromExcel_and_NoSSD_FilePathName(out string sPathName)
        {
            sPathName = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "DataFiles", "RawDataFromExcel_and_NoSSD.txt");
            return "";
        }

        public static string AveragePeriodIntervalToFile(string sPathName, double dAveragePeriodInHours, double dIntervalInDays)
        {
            // The round-trip format with the invariant culture reads back the exact doubles: 0.5 h
            // and 1 d are written as 0.5;1 followed by CRLF.
            return PutFileContent(sPathName, dAveragePeriodInHours.ToString("R", CultureInfo.InvariantCulture) + AOLConstants.StringSemicolon
                + dIntervalInDays.ToString("R", CultureInfo.InvariantCulture) + AOLConstants.StringArrayNewLine[0]);
        }

        // dIntervalInSeconds: the interval between two averaging end times, in seconds.
        public static string AveragePeriodIntervalEndDateTimeListFromFile(string sPathName, out double dAveragePeriodInHours, out double dIntervalInSeconds, out List<DateTime> lstEndDateTime)
        {
            dAveragePeriodInHours = dIntervalInSeconds = 0;
            lstEndDateTime = new List<DateTime>();
            string[] lines = ReadLines(sPathName, out string sErr);
            if (sErr != "")
                return sErr;
            // The first line must hold two numbers; an empty file gives a single empty field and
            // so returns the error.
            string[] arr = lines[0].Split(AOLConstants.CharArraySemicolon);
            if (arr.Length < 2 || !double.TryParse(arr[0], NumberStyles.Any, CultureInfo.InvariantCulture, out dAveragePeriodInHours)
                || !double.TryParse(arr[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double dIntervalInDays))
                return string.Format(Resources.LineContainsFieldsNotAsExpected, lines[0], arr.Length.ToString(), "2");
            // Converts days to seconds: 1 d is 86,400 s and 0.25 d is 21,600 s.
            dIntervalInSeconds = dIntervalInDays * 86400.0;
            foreach (string s in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                // The first line that does not parse stops the read, leaving the times read before
                // it in the list, unsorted.
                if (!DateTime.TryParse(s.Trim(), AOLTime.RawdataDTFormat, DateTimeStyles.None, out DateTime dt))
                    return string.Format(Resources.LineContainsFieldsNotAsExpected, s, "1", "1");
                lstEndDateTime.Add(dt);
            }
            // Sorted ascending, whatever the order in the file.
            lstEndDateTime.Sort();
            return "";
        }

        // Adds the end times not in the file yet.
        public static string AppendEndDateTimeListToFile(string sPathName, List<string> lstEndDateTime)
        {
            string[] lines = ReadLines(sPathName, out string sErr);
            if (sErr != "")
                return sErr;
            // The set holds every trimmed line of the file, the header included, and Add also
            // drops repeats within lstEndDateTime itself. Example: a file with 0.5;1, T1 and a
            // final empty line, given T1, T2, T2, appends only T2.
            HashSet<string> hs = new HashSet<string>(lines.Select(l => l.Trim()));
            List<string> lstNew = lstEndDateTime.Where(s => hs.Add(s.Trim())).ToList();
            if (lstNew.Count == 0)
                return "";
            // A file that does not end in CRLF gets one first, so the first new time starts on its
            // own line.
            string sLead = lines.Last().Length == 0 ? "" : AOLConstants.StringArrayNewLine[0];
            File.AppendAllText(sPathName, sLead + string.Join(AOLConstants.StringArrayNewLine[0], lstNew) + AOLConstants.StringArrayNewLine[0], Encoding.Default);
            return "";
        }

        public static string GetFixedAveragePeriodFlagAndValue(out bool bAveragePeriodFixed, out int iAveragePeriodInMinutes)
        {
            iAveragePeriodInMinutes = 0;
            Get_RawDataFromExcel_and_NoSSD_FilePathName(out string sFile);
            // The file's presence alone sets the flag; its first line then gives the period, so
            // 0.5 h is rounded to 30 min.
            bAveragePeriodFixed = File.Exists(sFile);
            if (!bAveragePeriodFixed)
                return "";
            string sErr = AveragePeriodIntervalEndDateTimeListFromFile(sFile, out double dHours, out double _, out List<DateTime> _);
            iAveragePeriodInMinutes = (int)Math.Round(dHours * 60.0);
            return sErr;
        }

        private static string TagValuesFolder() => Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues");

        private static string TimeStampsOnplotFile() => Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TimeStampsOnplot.txt");

        public static string DeleteRawDataFiles()
        {
            // Order matters: the tag values and the onplot timestamps go first, so the Excel
            // end-time file is deleted only when no tag-value file is left.
            string sErr = Directory.Exists(TagValuesFolder()) ? DeleteFilesInAFolder(TagValuesFolder()) : "";
            if (sErr == "")
                sErr = DeleteFileIfExists(TimeStampsOnplotFile());
            if (sErr == "")
                sErr = DeleteRawDataFromExcel_and_NoSSD_FileIfNoRawDataFileLeft();
            return sErr;
        }

        public static string DeleteRawDataFromExcel_and_NoSSD_FileIfNoRawDataFileLeft()
        {
            // Any file still in TagValues keeps the end-time file.
            if (Directory.Exists(TagValuesFolder()) && Directory.EnumerateFiles(TagValuesFolder()).Any())
                return "";
            Get_RawDataFromExcel_and_NoSSD_FilePathName(out string sFile);
            return DeleteFileIfExists(sFile);
        }

        // Keeps in the Excel raw-data end-time list only the timestamps still marked on plots.
        public static string SynchWithTimeStampsOnplot()
        {
            Get_RawDataFromExcel_and_NoSSD_FilePathName(out string sFile);
            if (!File.Exists(sFile))
                return "";
            // Without a TimeStampsOnplot file the set stays empty, so every end time is dropped.
            HashSet<DateTime> hsOnplot = new HashSet<DateTime>();
            if (File.Exists(TimeStampsOnplotFile()))
            {
                string[] arrOnplot = ReadLines(TimeStampsOnplotFile(), out string sErr0);
                if (sErr0 != "")
                    return sErr0;
                // Only the first tab-separated field of each line is read as a time; lines that do
                // not parse are ignored.
                foreach (string s in arrOnplot)
                    if (DateTime.TryParse(s.Split(AOLConstants.CharTabArray)[0], AOLTime.RawdataDTFormat, DateTimeStyles.None, out DateTime dt))
                        hsOnplot.Add(dt);
            }
            string[] lines = ReadLines(sFile, out string sErr);
            if (sErr != "")
                return sErr;
            // The first line, holding the period and interval, always stays. Times are compared as
            // DateTime values, so equal times written in different text still match. Blank lines
            // are dropped and an empty line is appended so the file ends in CRLF.
            return WriteLines(sFile, lines.Where((l, i) => i == 0 || (DateTime.TryParse(l.Trim(), AOLTime.RawdataDTFormat, DateTimeStyles.None, out DateTime dt) && hsOnplot.Contains(dt))).Append(""));
        }

        // Conditioned-dataset lists of projects older than this version have 7 fields per dataset, without OutlierDetection and
        // SmartSampling (before Explanation): they are added as U (not determined); the header, blank and heading lines stay.
        public static string AddTwoFieldsToConditionedDataSetList(float fVer, int iBuildNumber, string sProjectTopDir)
        {
            // Runs only for projects older than the current version and build.
            if (fVer > VersionHelper.InternalVersionInFloat || (fVer == VersionHelper.InternalVersionInFloat && iBuildNumber >= VersionHelper.BuildNumberInt))
                return "";
            string sTop = Path.Combine(sProjectTopDir, "ConditionedData");
            if (!Directory.Exists(sTop))
                return "";
            foreach (string sDCR in Directory.GetDirectories(sTop))
            {
                string sFile = Path.Combine(sDCR, "ConditionedDataSetList.txt");
                if (!File.Exists(sFile))
                    continue;
                string[] lines = ReadLines(sFile, out string sErr);
                if (sErr != "")
                    return sErr;
                // From the fourth line on, a line of exactly seven fields gets ;U;U inserted
                // before its last semicolon, so a;b;c;d;e;f;g becomes a;b;c;d;e;f;U;U;g. Lines
                // that already have nine fields are left alone, so a second run adds nothing.
                sErr = WriteLines(sFile, lines.Select((l, i) => i >= 3 && l.Split(AOLConstants.CharArraySemicolon).Length == 7 ? l.Insert(l.LastIndexOf(';'), ";U;U") : l));
                if (sErr != "")
                    return sErr;
            }
            return "";
        }

        // Tag names may not exceed the length given in MaxTagNameLength.txt beside the executables (no limit when absent).
        public static string GetMaxTagNameLengthFromFile(ref int? iMaxTagNameLength)
        {
            // When the file is missing or fails to read or parse, iMaxTagNameLength keeps its
            // value.
            string sFile = Path.Combine(AppContentBase.AOLXeqDir, "MaxTagNameLength.txt");
            if (!File.Exists(sFile))
                return "";
            string sErr = GetFileContent(out string s, sFile);
            if (sErr != "")
                return sErr;
            if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return string.Format(Resources.FailedToRetrieveValueFor, "MaxTagNameLength");
            iMaxTagNameLength = i;
            return "";
        }

        #endregion

        #region Whole dump

        /// <summary>
        /// PutWholeDump finds each section by the separator followed by the table marker, so a
        /// table's text must not hold a blank line followed by a line starting with Table-.
        /// </summary>
        private const string kTableSectionStart = "Table-", kSectionSeparator = "\r\n\r\n";

        // The text tables of a dump (sFolder/<table>.txt) as one text: the header line (version, delimiter, culture, build), then
        // sections "Table-<table>" + lines, separated by a blank line; tables without a file are left out of arrTable.
        // sDelimiter separates the fields within a line.
        public static string GetWholeDump(string sFolder, ref string[] arrTable, string sDelimiter, out string textDB)
        {
            textDB = "";
            // The header is the first section. The thread's culture name is recorded so that the
            // values can be read in the culture they were written in.
            List<string> lstTable = new List<string>(), lstSection = new List<string> { "Version=" + VersionHelper.InternalVersion + "\tDelimiter=" + sDelimiter
                + "\tCulture=" + System.Threading.Thread.CurrentThread.CurrentCulture.Name + "\tBuildNumber=" + VersionHelper.BuildNumberInt.ToString(CultureInfo.InvariantCulture) };
            foreach (string t in arrTable)
            {
                // Files are looked up with case ignored. Tables without a file are skipped and
                // dropped from arrTable, which keeps its input order. Trailing line breaks are
                // trimmed so sections stay exactly one blank line apart.
                string sFile = FileInFolder(sFolder, t + ".txt");
                if (!File.Exists(sFile))
                    continue;
                string sErr = GetFileContent(out string s, sFile);
                if (sErr != "")
                    return sErr;
                lstTable.Add(t);
                lstSection.Add(kTableSectionStart + t + AOLConstants.StringArrayNewLine[0] + s.TrimEnd('\r', '\n'));
            }
            arrTable = lstTable.ToArray();
            textDB = string.Join(kSectionSeparator, lstSection);
            return "";
        }

        // Splits a whole dump (as GetWholeDump makes it) into sFolder/<table>.txt for the tables of arrTable; gives each table's
        // field line and record count, and what the post-import fixes need (version, RTO model, Setup fields now in Models,
        // the older CRJX and SigTIDs forms). The caller checks sPw; sCultureOfDataSource is the culture the values were written in.
        public static string PutWholeDump(string sPw, string sFolder, string[] arrTable, string textDB, string sDelimiter, string sVer, string sCultureOfDataSource,
            out string[] arrFlds, ref int[] arrRSCount, out string sRTOModelName, out List<Tuple<string, string>> lstFieldNameValueFromSetupToModels,
            out bool bCurVerMigrationOn, out bool bNeedToAddMIDToCRJX, out bool bNeedToSplitSigTIDs, out int iBuildNumberInDump)
        {
            arrFlds = new string[arrTable.Length];
            sRTOModelName = "";
            lstFieldNameValueFromSetupToModels = new List<Tuple<string, string>>();
            string[] arrVer = (sVer ?? "").Split('.');
            // The version is dotted: from x.y.z.n, fVer is x.y, and the build is n, taken only
            // when there are three or more parts. Parse failures give 0.
            float.TryParse(arrVer.Length > 1 ? arrVer[0] + "." + arrVer[1] : arrVer[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float fVer);
            iBuildNumberInDump = arrVer.Length > 2 && int.TryParse(arrVer[arrVer.Length - 1], out int iB) ? iB : 0;
            // Migration compares only x.y; the build number is left out.
            bCurVerMigrationOn = fVer < VersionHelper.InternalVersionInFloat;
            bNeedToAddMIDToCRJX = bNeedToSplitSigTIDs = false;
            Dictionary<string, string> dicSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The separator is put in front so that the first section splits like the rest. The
            // header piece then has an empty name and is dropped, as are sections for tables not
            // in arrTable.
            foreach (string sSection in (kSectionSeparator + (textDB ?? "")).Split(new[] { kSectionSeparator + kTableSectionStart }, StringSplitOptions.RemoveEmptyEntries))
            {
                int iEnd = sSection.IndexOf(AOLConstants.StringArrayNewLine[0], StringComparison.Ordinal);
                string sName = (iEnd < 0 ? sSection : sSection.Substring(0, iEnd)).Trim();
                // The content is the text after the name and its CRLF; a name with no line break
                // after it gives empty content.
                if (arrTable.Contains(sName, StringComparer.OrdinalIgnoreCase))
                    dicSection[sName] = iEnd < 0 ? "" : sSection.Substring(iEnd + 2);
            }
            // A missing count array, or one of the wrong size, is replaced.
            if (arrRSCount == null || arrRSCount.Length != arrTable.Length)
                arrRSCount = new int[arrTable.Length];
            string sErr = CheckDir(sFolder);
            for (int i = 0; i < arrTable.Length && sErr == ""; i++)
            {
                // A table absent from the dump stops the import, with the tables before it already
                // written.
                if (!dicSection.TryGetValue(arrTable[i], out string sContent))
                    return string.Format(Resources.DumpedFileForTableTextNotFound, arrTable[i]);
                // Blank lines are dropped. The first line holds the field names and the rest are
                // records, so ID;Name, 1;A and 2;B give the field line ID;Name and a count of 2.
                string[] lines = sContent.Split(AOLConstants.StringArrayNewLine, StringSplitOptions.RemoveEmptyEntries);
                arrFlds[i] = lines.Length > 0 ? lines[0] : "";
                arrRSCount[i] = Math.Max(0, lines.Length - 1);
                string[] arrF = arrFlds[i].Split(new[] { sDelimiter }, StringSplitOptions.None);
                string sTable = arrTable[i].ToUpperInvariant();
                // m_CRJXTables lists the tables whose field line must include MID; a dump in which
                // such a table lacks it sets the flag.
                if (SQLDBUtils.m_CRJXTables.Contains(arrTable[i], StringComparer.OrdinalIgnoreCase) && !arrF.Contains("MID", StringComparer.OrdinalIgnoreCase))
                    bNeedToAddMIDToCRJX = true;
                // A SigTIDs section with rows and no SigTIDMIDs section sets the split flag.
                if (sTable == "SIGTIDS" && !dicSection.ContainsKey("SIGTIDMIDS") && arrRSCount[i] > 0)
                    bNeedToSplitSigTIDs = true;
                // Only the first Setup record is read.
                if (sTable == "SETUP" && lines.Length > 1)
                    SetupFieldsForModels(arrF, lines[1].Split(new[] { sDelimiter }, StringSplitOptions.None), ref sRTOModelName, lstFieldNameValueFromSetupToModels);
                // The section text is written unchanged, blank lines included.
                sErr = PutFileContent(Path.Combine(sFolder, arrTable[i] + ".txt"), sContent);
            }
            return sErr;
        }

        // Setup fields of an older dump that are now Models fields; RTOModelName names the model they go to.
        private static void SetupFieldsForModels(string[] arrField, string[] arrValue, ref string sRTOModelName, List<Tuple<string, string>> lst)
        {
            AOLSystemHelper.dicAOLTableInfo.TryGetValue("Setup", out AOLTableInfo tiSetup);
            AOLSystemHelper.dicAOLTableInfo.TryGetValue("Models", out AOLTableInfo tiModels);
            // RTOModelName goes to sRTOModelName. Any other field is moved when Models knows it
            // and Setup does not, or when Setup has no table info. Without Models info, only
            // RTOModelName is taken. Values are trimmed.
            for (int j = 0; j < arrField.Length && j < arrValue.Length; j++)
            {
                string f = arrField[j].Trim();
                if (f.Equals("RTOModelName", StringComparison.OrdinalIgnoreCase))
                    sRTOModelName = arrValue[j].Trim();
                else if (tiModels != null && tiModels.dicAOLFieldInfo.ContainsKey(f) && (tiSetup == null || !tiSetup.dicAOLFieldInfo.ContainsKey(f)))
                    lst.Add(Tuple.Create(f, arrValue[j].Trim()));
            }
        }

        #endregion
    }
}

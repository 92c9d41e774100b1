/*
 * Runs an update cycle for a set of configuration files and one registry file. It reads a
 * reference XML to learn where the files live, decides whether a check is due, and asks a server
 * whether a newer package exists. It then downloads and verifies a zip and backs up, replaces or
 * restores the target files before importing registry values. State is kept in fields shared
 * between calls: static paths and lists that Init and GetReference fill, and instance fields for
 * versions, counters and the update flag. Init has to run before any file or XML method, and
 * GetReference before the list-driven steps. Most methods return an ExistCode value as int, with
 * Normal (0) meaning success, so a caller can stop at the first non-Normal code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConfigUpdateTool
{
    /// <summary>
    /// One instance carries the version, counter and flag state of a run, while paths and file
    /// lists are static and so are shared by every instance once Init and GetReference have filled
    /// them.
    /// </summary>
    class CommonFunction
    {
        /// <summary>
        /// Normal (0) means success; the values from 11 up are returned by the methods below when a
        /// step fails, and FailedOpenLogFile is also used as the process exit code by WriteLog.
        /// ResponseWithUpdate and ResponseWithoutUpdate are what JsonResultCheck stores in
        /// updateFlag.
        /// </summary>
        public enum ExistCode
        {
            ResponseWithUpdate                      = 1,
            ResponseWithoutUpdate                   = 2,
            Normal                                  = 0,
            WithoutUpdate                           = 10,
            FailedOpenLogFile                       = 11,
            ReferenceFileNotFound                   = 12,
            FailedReadRefereceFile                  = 13,
            FailedCheckIntervalDay                  = 14,
            NotNextCheckDate                        = 15,
            FailedCheckRunProcessCount              = 16,
            ExistCheckProcessRunning                = 17,
            ServerCommunicationError                = 18,
            FailedGetServerVersion                  = 19,
            FailedDownloadFile                      = 20,
            FileHashUnmatch                         = 21,
            FileSizeUnmatch                         = 22,
            FailedUnzipConfigFile                   = 23,
            FailedReadConfigVerFile                 = 24,
            NotFoundUpdateFile                      = 25,
            FailedCreateDirectory                   = 26,
            FailedZipBackupFile                     = 27,
            NotFoundBackupFile                      = 28,
            FailedCopyFile                          = 29,
            FailedDeleteFile                        = 30,
            FailedDeleteDir                         = 31,
        };

        /// <summary>
        /// Outcome of installProfile; that method also returns the same value cast to int, so a
        /// caller can compare its return value against these members directly.
        /// </summary>
        public enum OBTEZO_RESULT
        {
            OBTEZO_RESULT_ALREADY_UP_TO_DATE                       = 1,
            OBTEZO_RESULT_NEW_VERSION_AVAILABLE                    = 2,
            OBTEZO_RESULT_UPDATE_COMPLETED                         = 3,
            OBTEZO_RESULT_UNKOWN                                   = 4,
            OBTEZO_RESULT_NEW_VERSION_AVAILABLE_RESET_CHECKBOX     = 5,
        };

        /// <summary>
        /// Last check date in yyyyMMdd form; GetReference overwrites it from the CheckDate section
        /// and CheckInterval parses it with that exact format, so any other shape makes ParseExact
        /// throw.
        /// </summary>
        public string lastCheckConfigDate = "20230101";
        /// <summary>
        /// Starts as ResponseWithoutUpdate; JsonResultCheck sets it from the server answer and
        /// CopyTestModeFile sets it to Normal after building a local package.
        /// </summary>
        public int updateFlag = (int)ExistCode.ResponseWithoutUpdate;
        /// <summary>
        /// Resolved by Init from the user profile folder and substituted for a leading _HOME marker
        /// in reference XML paths.
        /// </summary>
        private static string homeDir = null;
        private static string workDir = null;
        private static readonly string logFile = @"ConfigUpdateTool.log";
        private static string logPath = null;
        private static readonly string xmlRefFile = "ConfigUpdateTool.xml";
        private static string xmlRefPath = null;
        private static readonly string tmpDir = "ConfigUpdateToolDir";
        private static string tmpDirPath = null;
        /// <summary>
        /// File name of the version XML, taken from the FileName/VersionFile section. It is also
        /// the Link name whose value is read as the package version in GetLastVersion,
        /// GetLatestVersion and GetDownloadVersion.
        /// </summary>
        private static string xmlVerFile = null;
        private static string xmlVerPath = null;
        private static string xmlTmpPath = null;
        /// <summary>
        /// Local path of the downloaded zip, built in GetReference by plain concatenation of
        /// workDir and the UpdateFile value with no separator added.
        /// </summary>
        private static string downloadPath = null;
        private static string backupPath = null;
        private static string backupFile = null;
        /// <summary>
        /// Kept as text and parsed by CheckInterval; GetReference stores "1" when the XML value is
        /// not an integer.
        /// </summary>
        private static string intervalDay = "0";
        private static string responseString = null;
        /// <summary>
        /// Server body with every square bracket removed by GetServerResponse; JsonResultCheck and
        /// JsonResultInfo both parse it again as a JSON object.
        /// </summary>
        private static string responseJSON = null;
        private static string serverURL = null;
        private static string updateURL = null;
        private static string updateHash = null;
        private static string updateSize = null;
        /// <summary>
        /// Maps a target file name (the WinTarget section name) to the directory it lives in.
        /// Backup, update, restore and test-mode copies all join the two as directory + "\" + name.
        /// </summary>
        private static Dictionary<string, string> configFileList = new Dictionary<string, string>();
        /// <summary>
        /// Maps a process name to the number of running instances that is still allowed, kept as
        /// text and checked by CheckProcess.
        /// </summary>
        private static Dictionary<string, string> processCheckList = new Dictionary<string, string>();

        public string lastVersion;
        public string latestVersion;
        /// <summary>
        /// These counters hold the stored value plus one after GetReference, so writing them back
        /// records one more check, update or restore.
        /// </summary>
        public int xmlCheckConfigCount;
        public int xmlUpdateConfigCount;
        public int xmlRestoreConfigCount;

        private static string testDir = "TestProfile";
        private static string testDirPath = null;
        /// <summary>
        /// Filled from the local version XML by GetLastVersion and sent to the server as both
        /// app_version and product_version in GetWebPageAsync.
        /// </summary>
        public string currentProfileVersion;
        public string currentAppCompatibleVersion;
        public string downloadedProfileVersion;
        public string downloadedAppCompatibleVersion;
        private static string profileVersionName = "ProfileVersion";
        private static string appCompatibleVersionName = "AppCompatibleVersion";
        /// <summary>
        /// Version that was last offered and skipped, read from the Skip section; installProfile
        /// compares the downloaded app compatible version against it.
        /// </summary>
        public string lastSkippedVer;
        public string registryFile;
        public string registryPath;
        /// <summary>
        /// Set by Init when the TestMode/IsServerTestMode value is anything other than "0"; within
        /// this class it is only written to the log.
        /// </summary>
        public bool IsServerTestMode = false;
        public bool forceCheckForUpdate;
        /// <summary>
        /// LastVersion as found in the reference XML shipped next to the executable; GetReference
        /// compares it with the copy in workDir to decide whether that copy must be replaced.
        /// </summary>
        public string tempLastVersion;
        /// <summary>
        /// When true, RestoreBackup runs even if every target file exists, and it takes the backup
        /// zip shipped next to the executable instead of the one in workDir.
        /// </summary>
        public bool didRefUpdated;

        /// <summary>
        /// Writes a timestamped line to the console unless doDisplayLogOnlyOnDebug is set. A line
        /// reaches the log file only when forceWriteLogBothDbgRel is true and Init has already set
        /// workDir, so most calls produce console output only.
        /// </summary>
        public void WriteLog(string content, bool forceWriteLogBothDbgRel = false, bool doDisplayLogOnlyOnDebug = false)
        {
            DateTime dtDateTime = DateTime.Now;
            String outputString = dtDateTime.ToString("yyyy-MM-dd HH:mm:ss ") + content + "\n";
            try
            {
                if (!doDisplayLogOnlyOnDebug)
                {
                    System.Console.WriteLine(outputString);
                }
                // Before Init has resolved workDir there is no log path yet, so file output is
                // skipped rather than attempted.
                if (!string.IsNullOrEmpty(workDir))
                {
                    if (forceWriteLogBothDbgRel)
                    {

                        System.IO.File.AppendAllText(logPath, outputString);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while writing, including a failed append to the log file, ends the
                // whole process with exit code 11 instead of returning to the caller.
                Environment.Exit((int)ExistCode.FailedOpenLogFile);
            }
        }
        public string GetToday(string DateFormat = "yyyyMMdd")
        {
            return DateTime.Now.ToString(DateFormat);
        }

        /// <summary>
        /// A file that does not exist counts as success, so callers can use this to clear a
        /// destination before writing it. Only a failed delete returns FailedDeleteFile.
        /// </summary>
        public int DeleteFile(string FilePath)
        {
            if (File.Exists(FilePath))
            {
                try
                {
                    File.Delete(FilePath);
                }
                catch (Exception ex)
                {
                    WriteLog("Delete [" + FilePath + "] error.(" + ex.Message + ")");
                    return (int)ExistCode.FailedDeleteFile;
                }
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Removes the directory with all its contents. A missing directory is treated as already
        /// deleted and returns Normal.
        /// </summary>
        public int DeleteDir(string DirPath)
        {
            if (Directory.Exists(DirPath))
            {
                try
                {
                    Directory.Delete(DirPath, true);
                }
                catch (Exception ex)
                {
                    WriteLog("Delete [" + DirPath + "] error.(" + ex.Message + ")");
                    return (int)ExistCode.FailedDeleteDir;
                }
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Overwrites an existing target. A missing source, missing target directory or locked file
        /// is logged and reported as FailedCopyFile instead of throwing.
        /// </summary>
        public int CopyFile(string SrcPath, string tgtPath)
        {
            try
            {
                File.Copy(SrcPath, tgtPath, true);
            }
            catch (Exception ex)
            {
                WriteLog("Copy [" + SrcPath + "] to [" + tgtPath + "] error.(" + ex.Message + ")");
                return (int)ExistCode.FailedCopyFile;
            }
            WriteLog("Copy [" + SrcPath + "] to [" + tgtPath + "])");
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// ZipFile.ExtractToDirectory refuses to overwrite existing files, which is why each caller
        /// deletes the target directory first.
        /// </summary>
        public int UnzipFile(string FilePath, string DirPath)
        {
            try
            {
                ZipFile.ExtractToDirectory(FilePath, DirPath);
            }
            catch (Exception ex)
            {
                WriteLog("Unzip [" + FilePath + "] error.(" + ex.Message + ")");
                return (int)ExistCode.FailedUnzipConfigFile;
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Reads the reference XML shipped beside the executable to find the work directory,
        /// version file name, shipped LastVersion and test mode. It then derives every static path
        /// from them. If workDir has no copy of the reference XML yet, it copies the shipped one
        /// there and sets forceCheckForUpdate.
        /// </summary>
        public int Init()
        {
            int ret = (int)ExistCode.Normal;

            // Needed before the section loop because a WorkDir value that starts with _HOME is
            // rebuilt on this folder.
            homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            var xmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xmlRefFile);
            if (!File.Exists(xmlPath))
            {
                return (int)ExistCode.ReferenceFileNotFound;
            }
            try
            {
                string sXml = File.ReadAllText(xmlPath);
                XmlDocument xmlDataDoc = new XmlDocument();
                xmlDataDoc.LoadXml(sXml);
                foreach (XmlNode section in xmlDataDoc.SelectNodes("sections/section"))
                {
                    string type = section.SelectSingleNode("type").InnerText;
                    string name = section.SelectSingleNode("name").InnerText;
                    string value = section.SelectSingleNode("value").InnerText;
                    if (type == "WinEnvironment" && name == "WorkDir")
                    {

                        // Substring(0, 5) reads the first five characters, so the marker is only
                        // honoured at the start of the value; every occurrence of _HOME in the
                        // value is then replaced.
                        if (value.Substring(0,5).Equals("_HOME"))
                        {
                            workDir = value.Replace("_HOME", homeDir);
                        }
                        else
                        {
                            workDir = value;
                        }
                        // Collapses doubled backslashes, so a value written with escaped
                        // separators such as "a\\b" becomes "a\b" before the paths are combined.
                        workDir = workDir.Replace("\\\\", "\\");
                    }
                    if (type == "FileName" && name == "VersionFile")
                    {
                        xmlVerFile = value;
                    }
                    if (type == "MelreBex" && name == "LastVersion")
                    {
                        tempLastVersion = value;
                    }
                    if (type == "TestMode" && name == "IsServerTestMode")
                    {
                        IsServerTestMode = value != "0";
                    }
                }
            }
            catch (Exception)
            {
                return (int)ExistCode.FailedReadRefereceFile;
            }

            // Both workDir and xmlVerFile must have been found in the XML; Path.Combine throws on
            // null, and that exception is not caught here.
            logPath = Path.Combine(workDir, logFile);
            xmlRefPath = Path.Combine(workDir, xmlRefFile);
            xmlVerPath = Path.Combine(workDir, xmlVerFile);
            tmpDirPath = Path.Combine(workDir, tmpDir);
            testDirPath = Path.Combine(workDir, testDir);
            xmlTmpPath = Path.Combine(tmpDirPath, xmlVerFile);

            WriteLog("workDir    : [" + workDir + "]");
            WriteLog("logPath    : [" + logPath + "]");
            WriteLog("xmlRefPath : [" + xmlRefPath + "]");
            WriteLog("tmpDirPath : [" + tmpDirPath + "]");
            WriteLog("xmlVerPath : [" + xmlVerPath + "]");
            WriteLog("xmlTmpPath : [" + xmlTmpPath + "]");

            // On first run the workDir copy is created from the shipped file. From then on,
            // GetReference, CheckInterval and UpdateXml read and write only that copy.
            if (!File.Exists(xmlRefPath))
            {
                ret = CopyFile(xmlPath, xmlRefPath);
                WriteLog("[OBTEZOInfo] ref file copy initially :\n" + xmlPath + "\nto\n" + xmlRefPath, forceWriteLogBothDbgRel: true);
                forceCheckForUpdate = true;
                if (ret != (int)ExistCode.Normal) return ret;
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Parses the reference XML in workDir into the fields and lists used by the later steps.
        /// It then compares LastVersion there with the shipped file's LastVersion captured by Init.
        /// If the shipped one is higher, the workDir copy is replaced and a non-Normal code is
        /// returned so that the caller starts over with the new reference.
        /// </summary>
        public int GetReference()
        {
            WriteLog("[OBTEZOInfo] GetReference start");
            string sXml = "";
            try
            {
                // Both lists are filled with Dictionary.Add, which throws on an existing key, so
                // they must be emptied before a second read. A name that appears twice in the XML
                // still throws and ends in FailedReadRefereceFile.
                processCheckList.Clear();
                configFileList.Clear();

                sXml = File.ReadAllText(xmlRefPath);
                XmlDocument xmlDataDoc = new XmlDocument();
                xmlDataDoc.LoadXml(sXml);
                foreach (XmlNode section in xmlDataDoc.SelectNodes("sections/section"))
                {
                    string type = section.SelectSingleNode("type").InnerText;
                    string name = section.SelectSingleNode("name").InnerText;
                    string value = section.SelectSingleNode("value").InnerText;

                    if (type == "MelreBex" && name == "LastVersion")
                    {
                        lastVersion = value;
                    }
                    if (type == "MelreBex" && name == "LatestVersion")
                    {
                        latestVersion = value;
                    }
                    if (type == "MelreBex" && name == "IntervalDay")
                    {
                        int chkVal;
                        if (int.TryParse(value, out chkVal))
                        {
                            intervalDay = value;
                        }
                        else
                        {
                            intervalDay = "1";
                        }
                    }
                    if (type == "MelreBex" && name == "CheckDate")
                    {
                        lastCheckConfigDate = value;
                    }
                    if (type == "MelreBex" && name == "CheckCount")
                    {
                        // The test uses the value before the increment: a stored 5 gives
                        // 1073741823 < 5, false, and the counter becomes 6. A stored value above
                        // int.MaxValue / 2 makes the test true and the counter restarts at 0.
                        xmlCheckConfigCount = int.Parse(value);
                        if (int.MaxValue / 2 < xmlCheckConfigCount++) xmlCheckConfigCount = 0;
                    }
                    if (type == "OBTEZOUpdateConfig" && name == "UpdateCount")
                    {
                        xmlUpdateConfigCount = int.Parse(value);
                        if (int.MaxValue / 2 < xmlUpdateConfigCount++) xmlUpdateConfigCount = 0;
                    }
                    if (type == "OBTEZORestoreConfig" && name == "RestoreCount")
                    {
                        xmlRestoreConfigCount = int.Parse(value);
                        if (int.MaxValue / 2 < xmlRestoreConfigCount++) xmlRestoreConfigCount = 0;
                    }
                    // The section name is the file name and the value is its directory, which may
                    // start with _HOME. The same _HOME rule as in Init applies here.
                    if (type == "WinTarget")
                    {
                        string path = null;
                        if (value.Substring(0, 5).Equals("_HOME"))
                        {
                            configFileList.Add(name, path = value.Replace("_HOME", homeDir));
                        }
                        else
                        {
                            configFileList.Add(name, path = value);
                        }
                        WriteLog("[OBTEZOInfo] file: " + name);
                        // The entry whose name ends in .reg is also taken as the registry file for
                        // installRegistory; if several entries match, the last one read wins.
                        if (System.IO.Path.GetExtension(name).Equals(".reg"))
                        {
                            registryPath = path.Replace("\\\\", "\\");
                            registryFile = name;
                            WriteLog("[OBTEZOInfo] registryPath: " + registryPath);
                            WriteLog("[OBTEZOInfo] registryFile: " + registryFile);
                        }
                    }
                    // A value that is not an integer falls back to "1", meaning one running
                    // instance is tolerated; range checking is left to CheckProcess.
                    if (type == "WinProcess")
                    {
                        int chkVal;
                        if (int.TryParse(value, out chkVal))
                        {
                            processCheckList.Add(name, value);
                        }
                        else
                        {
                            processCheckList.Add(name, "1");
                        }
                    }
                    if (type == "Server" && name == "ServerURL")
                    {
                        serverURL = value;
                    }
                    if (type == "FileName" && name == "UpdateFile")
                    {
                        // The value is appended directly to workDir, so it has to carry its own
                        // leading separator to form a path inside that directory.
                        downloadPath = workDir + value;
                    }
                    if (type == "FileName" && name == "BackupFile")
                    {
                        backupFile = value;
                        backupPath = workDir + value;
                    }
                    if (type == "Skip" && name == "LastSkippedVer")
                    {
                        lastSkippedVer = value;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Failed read reference Xml.(" + ex.Message + ")");
                return (int)ExistCode.FailedReadRefereceFile;
            }

            WriteLog("Last Version   : " + lastVersion + " *local file");
            WriteLog("Latest Version : " + latestVersion);
            WriteLog("Interval Day   : " + intervalDay);
            WriteLog("Last Date      : " + lastCheckConfigDate);
            WriteLog("downloadPath   : " + downloadPath);
            WriteLog("backupPath     : " + backupPath);
            WriteLog("serverURL      : " + serverURL);
            WriteLog("processCheckList:");
            foreach (KeyValuePair<string, string> kvp in processCheckList)
            {
                WriteLog("Key: " + kvp.Key + " :: Value: " + kvp.Value);
            }
            WriteLog("serverURL      : " + serverURL);
            WriteLog("configFileList:");
            foreach (KeyValuePair<string, string> kvp in configFileList)
            {
                WriteLog("Key: " + kvp.Key + " :: Value: " + kvp.Value);
            }

            WriteLog("[OBTEZOInfo] ref file compare\ntemplastversion: " + tempLastVersion + "\nlastVersion    : " + lastVersion, forceWriteLogBothDbgRel: true);
            // Versions are compared as invariant-culture doubles, so "1.10" reads as 1.1 and
            // counts as lower than "1.9". A missing or non-numeric value throws here, outside the
            // try block.
            if (double.Parse(tempLastVersion, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture) >
                double.Parse(lastVersion, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture))
            {
                var xmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xmlRefFile);
                WriteLog("[OBTEZOInfo] ref file copy:\n" + xmlPath + "\nto\n" + xmlRefPath, forceWriteLogBothDbgRel: true);
                int ret = CopyFile(xmlPath, xmlRefPath);
                if (ret == (int)ExistCode.Normal)
                {
                    // Both outcomes return a non-Normal code, so the caller stops this pass
                    // whether or not the copy succeeded.
                    return (int)ExistCode.FailedReadRefereceFile;
                }
                return (int)ExistCode.ReferenceFileNotFound;  // restart to load new ref file.
            }
            WriteLog("[OBTEZOInfo] Ref file process completed\nlastVersion: " + lastVersion, forceWriteLogBothDbgRel: true);

            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Decides whether the server may be asked today: the next check date is CheckDate plus
        /// IntervalDay. When the interval has elapsed, it records today's date and the incremented
        /// check count in the reference XML. Passing DisableCheck forces the "not yet" answer.
        /// </summary>
        public int CheckInterval(bool DisableCheck = false)
        {
            WriteLog("[OBTEZOInfo] CheckInterval start");
            int iIntDay = int.Parse(intervalDay);
            // Only 0 to 500 days are accepted; 0 makes the next check date equal to the last one,
            // so every run is due.
            if (iIntDay < 0 || iIntDay > 500)
            {
                WriteLog(string.Format("Reference IntervalDay value error.({0})", iIntDay));
                return (int)ExistCode.FailedCheckIntervalDay;
            }

            const string DateFormat = "yyyyMMdd";
            string iNowDate = DateTime.Now.ToString(DateFormat);
            WriteLog("[OBTEZOInfo] nowDate: " + iNowDate);

            // Throws if CheckDate is not exactly yyyyMMdd, because ParseExact allows no other
            // shape and there is no catch here.
            DateTime date = DateTime.ParseExact(lastCheckConfigDate, DateFormat, null);
            string iChkYmd = date.AddDays(iIntDay).ToString("yyyyMMdd");
            WriteLog("[OBTEZOInfo] nextDay: " + iChkYmd);

            // Both dates are fixed-width yyyyMMdd strings, so ordinal string order matches date
            // order. With an interval of 7, a run on the sixth day after CheckDate compares lower
            // and is told to wait. The | operator evaluates both sides.
            if (string.Compare(iNowDate, iChkYmd) < 0 | DisableCheck)
            {
                WriteLog("[OBTEZOInfo] Interval is not elapsed.");
                WriteLog("[OBTEZOInfo] Next Check Day : " + iChkYmd);
                return (int)ExistCode.NotNextCheckDate;
            }
            // Both writes go through UpdateXml, which needs exactly one section with each name in
            // the reference XML or it throws.
            UpdateXml("CheckDate", GetToday("yyyyMMdd"));
            UpdateXml("CheckCount", xmlCheckConfigCount.ToString());
            WriteLog("[OBTEZOInfo] Interval is elapsed. Check for updates on server.");

            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Blocks the update while a listed program runs more instances than allowed. The entries
        /// are checked in dictionary order, and the first violation ends the check.
        /// </summary>
        public int CheckProcess()
        {
            WriteLog("[OBTEZOInfo] CheckProcess start");
            int numCheckProcess;
            Process[] gotProcesses = null;
            foreach (KeyValuePair<string, string> kvp in processCheckList)
            {
                // Allowed counts must be within 0 to 10; anything else stops the check with
                // FailedCheckRunProcessCount, even if later entries are valid.
                if (int.Parse(kvp.Value) < 0 || int.Parse(kvp.Value) > 10)
                {
                    return (int)ExistCode.FailedCheckRunProcessCount;
                }
                numCheckProcess = int.Parse(kvp.Value);
                gotProcesses = Process.GetProcessesByName(kvp.Key);
                // Example: an allowed count of "1" with two instances running gives 2 > 1 and
                // returns ExistCheckProcessRunning; with one instance it passes.
                if (gotProcesses.Length > numCheckProcess)
                {
                    WriteLog(string.Format("Process [{0}] is [{1}] running", kvp.Key, gotProcesses.Length));
                    return (int)ExistCode.ExistCheckProcessRunning;
                }
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Posts the request synchronously and keeps the answer in responseJSON for JsonResultCheck
        /// and JsonResultInfo. A null or empty body from GetWebPageAsync, which is what it returns
        /// after a request error or timeout, becomes ServerCommunicationError.
        /// </summary>
        public int GetServerResponse()
        {
            WriteLog("[OBTEZOInfo] GetServerResponse start");
            Uri uri = new Uri(serverURL);
            var task = GetWebPageAsync(uri);
            // Blocks the calling thread until the POST ends; an exception not caught inside
            // GetWebPageAsync surfaces here wrapped in an AggregateException.
            task.Wait();
            string result = task.Result;
            if (string.IsNullOrEmpty(result))
            {
                return (int)ExistCode.ServerCommunicationError;
            }
            else
            {
                WriteLog("[OBTEZOInfo] Response：" + result);
                // Every '[' and ']' is removed, not just an outer pair, so a top-level one-element
                // array turns into the single object that the JSON methods cast to JObject.
                responseJSON = result.Replace("[", "").Replace("]", "");
                return (int)ExistCode.Normal;
            }
        }

        /// <summary>
        /// Creates a short-lived HttpClient with a 30 second timeout, posts a fixed JSON request
        /// that carries currentProfileVersion, and returns the body as text. The body is returned
        /// whatever the HTTP status, so a non-success status is not treated as an error here.
        /// </summary>
        public async Task<string> GetWebPageAsync(Uri uri)
        {
            WriteLog("[OBTEZOInfo] GetWebPageAsync start");
            using (var client = new HttpClient())
            {
                WriteLog(string.Format("[OBTEZOInfo] ServerTestMode: {0}", IsServerTestMode));
                client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (Windows NT 6.3; Trident/7.0; rv:11.0)");
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                client.Timeout = TimeSpan.FromSeconds(30);

                // currentProfileVersion is inserted as a string, so GetLastVersion should have
                // filled it first; a null field concatenates as an empty value.
                string json = "{\"interface_info\": {\"protocol_name\": \"OTA\",\"protocol_version\": \"1.1\"}, \"app_info\": {\"app_name\": \"OBTEZO\",\"app_version\": \"" + currentProfileVersion + "\",\"app_language\": \"ja\",\"os_name\": \"os1\",\"os_version\": \"0\",\"os_locale\": \"ja\"}, \"product_info\": {\"cl_identifier\": \"cl04\",\"os_identifier\": \"os3\",\"products\": [{\"category\": \"Config\",\"product_name\": \"OBTEZO\",\"product_version\": \"" + currentProfileVersion + "\",\"lang\": \"ja\"}]},\"extend_info\": {}}";
                WriteLog("[OBTEZOInfo] Request :\n    " + json);

                StringContent httpContent = new StringContent(json, Encoding.UTF8, "application/json");

                try
                {
                    // post the JSON document to the URI. "response" contains the response text.
                    var response = await client.PostAsync(uri, httpContent);
                    WriteLog("[OBTEZOInfo] Response received.");
                    WriteLog("[OBTEZOInfo] Response :\n    " + responseJSON);

                    WriteLog("[OBTEZOInfo] Contents in Response :\n:");
                    WriteLog(string.Format("    Response Header: -------------{0}", response.Headers));                // Get the response headers
                    WriteLog(string.Format("    Response Version: ------------{0}", response.Version));
                    WriteLog(string.Format("    Response Status: -------------{0}", response.StatusCode));
                    WriteLog(string.Format("    Response IsSuccessStatusCode: {0}", response.IsSuccessStatusCode));
                    WriteLog(string.Format("    Response Content: ------------{0}", response.Content.Headers));
                    WriteLog("    Response ReasonPhrase: -------" + response.ReasonPhrase);
                    WriteLog(string.Format("    Response RequestMessage: -----{0}", response.RequestMessage));
                    // The body is read three times; PostAsync buffers the content by default, so
                    // each read returns the same text.
                    WriteLog(string.Format("    Response Content: ------------{0}", await response.Content.ReadAsStringAsync()));
                    responseString = await response.Content.ReadAsStringAsync();                                        // Get the body content
                    return await response.Content.ReadAsStringAsync();
                }
                catch (HttpRequestException e)
                {
                    WriteLog("HttpRequestException: " + e.Message);
                }
                catch (TaskCanceledException e)
                {
                    WriteLog("TaskCanceledException: " + e.Message);
                }
                // Reached only after a request failure or a timeout, which HttpClient reports as
                // TaskCanceledException; GetServerResponse maps null to ServerCommunicationError.
                return null;
            }
        }
        /// <summary>
        /// Looks only at the data_exist property of the parsed response. True sets updateFlag to
        /// ResponseWithUpdate and returns Normal. Any other value sets ResponseWithoutUpdate and
        /// returns that code. If the property is absent, the result is FailedGetServerVersion.
        /// </summary>
        public int JsonResultCheck()
        {
            WriteLog("[OBTEZOInfo] JsonResultCheck start");

            JObject jsonBaseInfo = (JObject)JsonConvert.DeserializeObject(responseJSON);
            foreach (var jsonOptionInfo in jsonBaseInfo)
            {
                if (jsonOptionInfo.Key.Equals("data_exist"))
                {
                    WriteLog("[OBTEZOInfo] data_exist: " + jsonOptionInfo.Value);
                    // A JSON boolean true turns into the text "True" through JToken.ToString, so
                    // this matches a real boolean but not the string "true".
                    if (jsonOptionInfo.Value.ToString().Equals("True"))
                    {
                        updateFlag = (int)ExistCode.ResponseWithUpdate;
                        WriteLog("[OBTEZOInfo] ExistCode.ResponseWithUpdate");
                        return (int)ExistCode.Normal;
                    }
                    else
                    {
                        updateFlag = (int)ExistCode.ResponseWithoutUpdate;
                        WriteLog("[OBTEZOInfo] ExistCode.ResponseWithoutUpdate");
                        return (int)ExistCode.ResponseWithoutUpdate;
                    }
                }
            }
            WriteLog("[OBTEZOErr] Failed to connect server.");

            return (int)ExistCode.FailedGetServerVersion;
        }
        /// <summary>
        /// Copies latest_version, update_url, update_hash and update_size from the update_info
        /// object into the fields used by the download and verification steps. Keys that are absent
        /// leave their fields as they were, and the method returns Normal in every case that does
        /// not throw.
        /// </summary>
        public int JsonResultInfo()
        {
            WriteLog("[OBTEZOInfo] JsonResultInfo start");

            JObject jsonBaseInfo = (JObject)JsonConvert.DeserializeObject(responseJSON);
            foreach (var jsonOptionInfo in jsonBaseInfo)
            {
                if (jsonOptionInfo.Key.Equals("update_info"))
                {
                    // The nested object is turned back into text and parsed again so its
                    // properties can be walked the same way as the outer ones.
                    JObject jsonUpdateInfo = (JObject)JsonConvert.DeserializeObject(jsonOptionInfo.Value.ToString());
                    foreach (var update_info in jsonUpdateInfo)
                    {
                        if (update_info.Key.Equals("latest_version"))
                        {
                            latestVersion = (String)update_info.Value;
                        }
                        if (update_info.Key.Equals("update_url"))
                        {
                            updateURL = (String)update_info.Value;
                        }
                        if (update_info.Key.Equals("update_hash"))
                        {
                            updateHash = (String)update_info.Value;
                        }
                        if (update_info.Key.Equals("update_size"))
                        {
                            updateSize = (String)update_info.Value;
                        }
                    }
                }
                else
                {
                    // This branch runs for every other top-level key, data_exist included, so the
                    // message can appear even when update_info is present.
                    WriteLog("[OBTEZOInfo::FOTA] update_info does not exists");
                }
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Fetches updateURL into downloadPath, so JsonResultInfo has to have run first. The old
        /// file is removed first, so the existence check afterwards can only see a file written by
        /// this download.
        /// </summary>
        public int DownloadConfig()
        {
            WriteLog("[OBTEZOInfo] DownloadConfig start");
            // A locked old package stops the download here with FailedDeleteFile.
            int ret = DeleteFile(downloadPath);
            if (ret != (int)ExistCode.Normal) return ret;

            WriteLog("[OBTEZOInfo] Download url: " + updateURL);
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(updateURL, downloadPath);
                }
            }
            catch (Exception ex)
            {
                WriteLog("[OBTEZOErr] Download file error.(" + ex.Message + ")");
                return (int)ExistCode.FailedDownloadFile;
            }

            if (!File.Exists(downloadPath))
            {
                WriteLog("[OBTEZOErr] Download file error.");
                return (int)ExistCode.FailedDownloadFile;
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Hashes the downloaded file with MD5 and compares the lowercase hex text with update_hash
        /// from the server. The stream is closed after hashing and before the comparison.
        /// </summary>
        public int CheckHash()
        {
            WriteLog("[OBTEZOInfo] CheckHash start");
            FileStream fs = new FileStream(downloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] data = md5.ComputeHash(fs);
            md5.Clear();
            fs.Close();

            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
            {
                // Each byte becomes two lowercase hex digits, so byte 0x0A appends "0a" and a
                // 16-byte hash gives 32 characters.
                sb.Append(b.ToString("x2"));
            }

            // string.Compare is case-sensitive here, so the server hash has to be in the same
            // lowercase form.
            if (string.Compare(updateHash, sb.ToString()) != 0)
            {
                WriteLog(string.Format("[OBTEZOErr] File Hash [{0}]/[{1}] Unmatch", updateHash, sb));
                return (int)ExistCode.FileHashUnmatch;
            }
            WriteLog("[OBTEZOInfo] CheckHash OK");

            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Compares the file length written as a decimal string with update_size, so "1024" matches
        /// a 1024-byte file, while text such as " 1024" or "01024" does not.
        /// </summary>
        public int CheckSize()
        {
            WriteLog("[OBTEZOInfo] CheckSize start");
            System.IO.FileInfo fi = new System.IO.FileInfo(downloadPath);
            long fileSize = fi.Length;
            if (string.Compare(updateSize, fileSize.ToString()) != 0)
            {
                WriteLog(string.Format("[OBTEZOErr] File Size [{0}]/[{1}] Unmatch", updateSize, fileSize));
                return (int)ExistCode.FileSizeUnmatch;
            }
            WriteLog("[OBTEZOInfo] CheckSize OK");
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Extracts the downloaded package into the temporary directory so that GetDownloadVersion
        /// can read the version XML inside it.
        /// </summary>
        public int UnzipConfig()
        {
            WriteLog("[OBTEZOInfo] UnzipConfig start");

            //--- 圧縮ファイルを展開
            int ret = DeleteDir(tmpDirPath);
            if (ret != (int)ExistCode.Normal) return ret;

            return UnzipFile(downloadPath, tmpDirPath);
        }

        /// <summary>
        /// Reads the installed version XML in workDir and sets lastVersion, currentProfileVersion
        /// and currentAppCompatibleVersion from its Link entries. A missing file returns Normal and
        /// leaves all three as they were, so lastVersion keeps the value from GetReference.
        /// </summary>
        public int GetLastVersion()
        {
            WriteLog("[OBTEZOInfo] GetLastVersion start");
            string sXml = "";
            // A missing file is not an error here; on a first install there is no installed
            // version XML yet.
            if (!File.Exists(xmlVerPath))
            {
                return (int)ExistCode.Normal;
            }
            try
            {
                sXml = File.ReadAllText(xmlVerPath);
                XmlDocument xmlDataDoc = new XmlDocument();
                xmlDataDoc.LoadXml(sXml);
                foreach (XmlNode link in xmlDataDoc.SelectNodes("Links/Link"))
                {
                    string name = link.SelectSingleNode("name").InnerText;
                    string value = link.SelectSingleNode("value").InnerText;
                    if (name == xmlVerFile)
                    {
                        lastVersion = value;
                    }
                    else if (name == profileVersionName)
                    {
                        currentProfileVersion = value;
                    }
                    else if (name == appCompatibleVersionName)
                    {
                        currentAppCompatibleVersion = value;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("[OBTEZOErr] Failed read version XML.(" + ex.Message + ")");
                return (int)ExistCode.FailedReadConfigVerFile;
            }
            WriteLog("[OBTEZOInfo] Last Version : " + lastVersion);
            WriteLog("[OBTEZOInfo] Profile Version : " + currentProfileVersion);
            WriteLog("[OBTEZOInfo] AppCompatible Version : " + currentAppCompatibleVersion);
            return (int)ExistCode.Normal;
        }
        /// <summary>
        /// Reads the same installed version XML as GetLastVersion, but stores its package version
        /// in latestVersion, replacing any value from the server or the reference XML.
        /// </summary>
        public int GetLatestVersion()
        {
            WriteLog("[OBTEZOInfo] GetLatestVersion start");
            string sXml = "";
            if (!File.Exists(xmlVerPath))
            {
                return (int)ExistCode.Normal;
            }
            try
            {
                sXml = File.ReadAllText(xmlVerPath);
                XmlDocument xmlDataDoc = new XmlDocument();
                xmlDataDoc.LoadXml(sXml);
                foreach (XmlNode link in xmlDataDoc.SelectNodes("Links/Link"))
                {
                    string name = link.SelectSingleNode("name").InnerText;
                    string value = link.SelectSingleNode("value").InnerText;
                    if (name == xmlVerFile)
                    {
                        latestVersion = value;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Failed read config version.(" + ex.Message + ")");
                return (int)ExistCode.FailedReadConfigVerFile;
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Reads the version XML from the extracted package in the temporary directory, so
        /// UnzipConfig must run before it. latestVersion and the two downloaded version fields that
        /// installProfile compares are set from it.
        /// </summary>
        public int GetDownloadVersion()
        {
            WriteLog("[OBTEZOInfo] GetDownloadVersion start");
            string sXml = "";
            if (!File.Exists(xmlTmpPath))
            {
                return (int)ExistCode.Normal;
            }
            try
            {
                sXml = File.ReadAllText(xmlTmpPath);
                XmlDocument xmlDataDoc = new XmlDocument();
                xmlDataDoc.LoadXml(sXml);
                foreach (XmlNode link in xmlDataDoc.SelectNodes("Links/Link"))
                {
                    string name = link.SelectSingleNode("name").InnerText;
                    string value = link.SelectSingleNode("value").InnerText;
                    if (name == xmlVerFile)
                    {
                        latestVersion = value;
                    }
                    if (name == profileVersionName)
                    {
                        downloadedProfileVersion = value;
                    }
                    if (name == appCompatibleVersionName)
                    {
                        downloadedAppCompatibleVersion = value;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Failed read version XML.(" + ex.Message + ")");
                return (int)ExistCode.FailedReadConfigVerFile;
            }
            WriteLog("Download Version               : " + latestVersion, forceWriteLogBothDbgRel: true);
            WriteLog("Download Profile Version       : " + downloadedProfileVersion, forceWriteLogBothDbgRel: true);
            WriteLog("Download AppCompatible Version : " + downloadedAppCompatibleVersion, forceWriteLogBothDbgRel: true);
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Copies every target file that exists into the temporary directory and zips that whole
        /// directory into backupPath. Files already in the directory, such as an earlier
        /// extraction, are zipped along with them.
        /// </summary>
        public int BackupConfig()
        {
            WriteLog("[OBTEZOInfo] BackupConfig start");
            int ret = (int)ExistCode.Normal;

            //--- バックアップファイルを作る
            if (!Directory.Exists(tmpDirPath))
            {
                try
                {
                    Directory.CreateDirectory(tmpDirPath);
                }
                catch (Exception ex)
                {
                    WriteLog("Create [" + tmpDirPath + "] error.(" + ex.Message + ")");
                    return (int)ExistCode.FailedCreateDirectory;
                }
            }

            foreach (KeyValuePair<string, string> kvp in configFileList)
            {
                string src = kvp.Value + "\\" + kvp.Key;
                string tgt = tmpDirPath + "\\" + kvp.Key;

                // Targets that do not exist yet are skipped instead of failing the backup.
                if (File.Exists(src))
                {
                    ret = CopyFile(src, tgt);
                    if (ret != (int)ExistCode.Normal) return ret;
                }
            }
            // ZipFile.CreateFromDirectory fails when the destination file exists, so an older
            // backup is removed first.
            ret = DeleteFile(backupPath);
            if (ret != (int)ExistCode.Normal) return ret;

            try
            {
                ZipFile.CreateFromDirectory(tmpDirPath, backupPath, CompressionLevel.Optimal, false, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                WriteLog("Zip [" + backupPath + "] error.(" + ex.Message + ")");
                return (int)ExistCode.FailedZipBackupFile;
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Extracts the downloaded package into a fresh temporary directory and copies each listed
        /// file from it onto its target location.
        /// </summary>
        public int UpdateConfig()
        {
            WriteLog("[OBTEZOInfo] UpdateConfig start");
            int ret = (int)ExistCode.Normal;

            //--- 圧縮ファイルを展開
            if (!File.Exists(downloadPath))
            {
                WriteLog("Update file [" + downloadPath + "] not found.");
                return (int)ExistCode.NotFoundUpdateFile;
            }
            ret = DeleteDir(tmpDirPath);
            if (ret != (int)ExistCode.Normal) return ret;

            ret = UnzipFile(downloadPath, tmpDirPath);
            if (ret != (int)ExistCode.Normal) return ret;

            //--- 展開したファイルをコンフィグファイルにコピーする
            foreach (KeyValuePair<string, string> kvp in configFileList)
            {
                // A file listed in the reference but missing from the package fails CopyFile and
                // stops the loop; targets copied before it stay replaced.
                string src = tmpDirPath + "\\" + kvp.Key;
                string tgt = kvp.Value + "\\" + kvp.Key;
                ret = CopyFile(src, tgt);
                if (ret != (int)ExistCode.Normal) return ret;
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Puts the backed-up files back when a target file is missing, when forceRestore is set,
        /// or when didRefUpdated is set. It then imports the registry file. When none of these
        /// holds, nothing is touched and Normal is returned.
        /// </summary>
        public int RestoreBackup(bool forceRestore = false)
        {
            WriteLog("[OBTEZOInfo] RestoreBackup start");
            int ret = (int)ExistCode.Normal;

            bool fileNotFound = false;
            foreach (KeyValuePair<string, string> kvp in configFileList)
            {
                if (!File.Exists(kvp.Value + "\\" + kvp.Key))
                {
                    fileNotFound = true;
                    break;
                }
            }
            // The | operator evaluates every operand; one true value is enough to start the
            // restore.
            if (fileNotFound | forceRestore | didRefUpdated)
            {
                // With no backup in workDir, or after the reference was replaced, the zip shipped
                // beside the executable is copied in first and then used.
                if (!File.Exists(backupPath) | didRefUpdated)
                {
                    // BaseDirectory is joined by plain concatenation, so the backup file name is
                    // expected directly under the executable's folder.
                    string backupFilePath = AppDomain.CurrentDomain.BaseDirectory + backupFile;
                    //--- バックアップファイルがない
                    if (!File.Exists(backupFilePath))
                    {
                        WriteLog("[OBTEZOErr] Backup file [" + backupFilePath + "] not found.");
                        return (int)ExistCode.NotFoundBackupFile;
                    }
                    WriteLog("[OBTEZOInfo] Use backup file [" + backupFilePath + "].", forceWriteLogBothDbgRel: true);
                    ret = CopyFile(backupFilePath, backupPath);  // use current dir's backup file file
                    if (ret != (int)ExistCode.Normal) return ret;
                }
                ret = DeleteDir(tmpDirPath);
                if (ret != (int)ExistCode.Normal) return ret;

                ret = UnzipFile(backupPath, tmpDirPath);
                if (ret != (int)ExistCode.Normal) return ret;

                //--- バックアップファイルをイメージフォルダにコピーする
                foreach (KeyValuePair<string, string> kvp in configFileList)
                {
                    string src = tmpDirPath + "\\" + kvp.Key;
                    string tgt = kvp.Value + "\\" + kvp.Key;
                    ret = CopyFile(src, tgt);
                    if (ret != (int)ExistCode.Normal) return ret;
                }
                installRegistory();
            }
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Replaces the value of the reference XML section with the given name and saves the file.
        /// Sections are matched by name only, not by type.
        /// </summary>
        public void UpdateXml(string itemName, string itemValue)
        {
            WriteLog("[OBTEZOInfo] UpdateXml start");
            XElement xml = XElement.Load(xmlRefPath);

            var sections = from item in xml.Elements("section")
                           where item.Element("name").Value == itemName
                           select item;

            // Single throws when no section or more than one section has this name; nothing here
            // catches it, so the exception reaches the caller.
            var section = sections.Single();

            string old_value = section.Element("value").Value;
            section.Element("value").Value = itemValue;

            xml.Save(xmlRefPath);

            WriteLog("Xml element " + itemName + " is updated from " + old_value + " to " + section.Element("value").Value);
        }

        /// <summary>
        /// Reads a number from the first line of error.txt in the test profile directory and
        /// returns it through errorNo. The result is true only when the file exists and the line
        /// parses as an int. Otherwise errorNo stays Normal.
        /// </summary>
        public bool CheckTestModeErr(ref int errorNo)
        {
            WriteLog("[OBTEZOInfo] CheckTestModeErr start");
            errorNo = (int)ExistCode.Normal;
            string path = testDirPath + "\\error.txt";
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                System.IO.StreamReader objReader = new System.IO.StreamReader(path);
                string sLine = objReader.ReadLine();
                objReader.Close();
                errorNo = int.Parse(sLine);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Test mode counts as available only when every listed target file name also exists in the
        /// test profile directory. An empty list returns true.
        /// </summary>
        public bool CheckTestMode()
        {
            WriteLog("[OBTEZOInfo] CheckTestMode start");
            foreach (KeyValuePair<string, string> kvp in configFileList)
            {
                if (!File.Exists(testDirPath + "\\" + kvp.Key))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the update zip at downloadPath from the test profile files instead of downloading
        /// one, so the later unzip and update steps can run without the server.
        /// </summary>
        public int CopyTestModeFile()
        {
            WriteLog("[OBTEZOInfo] CopyTestModeFile start");
            WriteLog("[OBTEZOInfo]Test mode is enabled.");
            int ret = (int)ExistCode.Normal;

            if (!Directory.Exists(tmpDirPath))
            {
                try
                {
                    Directory.CreateDirectory(tmpDirPath);
                }
                catch (Exception ex)
                {
                    WriteLog("Create [" + tmpDirPath + "] error.(" + ex.Message + ")");
                    return (int)ExistCode.FailedCreateDirectory;
                }
            }
            ret = DeleteFile(downloadPath);
            if (ret != (int)ExistCode.Normal) return ret;

            foreach (KeyValuePair<string, string> kvp in configFileList)
            {
                string src = testDirPath + "\\" + kvp.Key;
                string tgt = tmpDirPath + "\\" + kvp.Key;

                ret = CopyFile(src, tgt);
                if (ret != (int)ExistCode.Normal) return ret;
            }

            try
            {
                // The temporary directory is not emptied first, so any files already in it go into
                // the package along with the test files.
                ZipFile.CreateFromDirectory(tmpDirPath, downloadPath, CompressionLevel.Optimal, false, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                WriteLog("Zip [" + downloadPath + "] error.(" + ex.Message + ")");
                return (int)ExistCode.NotFoundUpdateFile;
            }
            // This marks the run as having a local package; the server path sets
            // ResponseWithUpdate or ResponseWithoutUpdate instead.
            updateFlag = (int)ExistCode.Normal;
            return (int)ExistCode.Normal;
        }

        /// <summary>
        /// Decides from the downloaded and installed profile versions and app compatible versions
        /// whether to install, report nothing new, or report a newer app version. It also records
        /// the offered version in LastSkippedVer. GetLastVersion and GetDownloadVersion must have
        /// filled the version fields first.
        /// </summary>
        public int installProfile(bool doSkip, bool fromSysMenu, ref OBTEZO_RESULT res)
        {
            WriteLog("[OBTEZOInfo] installProfile start");
            /// <summary>
            ///  downloaded version is checked
            /// </summary>

            res = OBTEZO_RESULT.OBTEZO_RESULT_UNKOWN;
            double dpv = 0.0;
            double cpv = 0.0;
            double dacv = 0.0;
            double cacv = 0.0;
            double lsv = 0.0;

            try
            {
                WriteLog("[OBTEZOInfo] dpv: " + downloadedProfileVersion, forceWriteLogBothDbgRel: true);
                WriteLog("[OBTEZOInfo] cpv: " + currentProfileVersion, forceWriteLogBothDbgRel: true);
                WriteLog("[OBTEZOInfo] dacv: " + downloadedAppCompatibleVersion, forceWriteLogBothDbgRel: true);
                WriteLog("[OBTEZOInfo] cacv: " + currentAppCompatibleVersion, forceWriteLogBothDbgRel: true);
                WriteLog("[OBTEZOInfo] lsv: " + lastSkippedVer, forceWriteLogBothDbgRel: true);

                // Any of the five values being null or non-numeric lands in the catch and returns
                // OBTEZO_RESULT_UNKOWN (4). LastSkippedVer is parsed as well, even on paths that
                // do not use it.
                dpv = double.Parse(downloadedProfileVersion, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                cpv = double.Parse(currentProfileVersion, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                dacv = double.Parse(downloadedAppCompatibleVersion, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                cacv = double.Parse(currentAppCompatibleVersion, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                lsv = double.Parse(lastSkippedVer, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                WriteLog("[OBTEZOErr] Getting Profile version error.", forceWriteLogBothDbgRel: true);
                return (int)res;
            }

            // Doubles are compared exactly, so "1.0" and "1.00" count as the same profile,
            // whatever the app compatible versions are.
            if (dpv.Equals(cpv))
            {
                /// <summary>
                /// if current profile version is same as downloaded one.
                /// </summary>
                res = OBTEZO_RESULT.OBTEZO_RESULT_ALREADY_UP_TO_DATE;
                WriteLog(string.Format("[OBTEZOInfo]Already updated: dpv:{0}, cpv:{1}: res: {2}", dpv, cpv, res));
            }
            else
            {
                /// <summary>
                /// between current profile version and downloaded profile version exist another one 
                /// judge whether install the profile or not with Application compatible version
                /// </summary>
                if (dpv < cpv)
                {
                    WriteLog("[OBTEZOErr] Downloaded Profile is older than current;", forceWriteLogBothDbgRel: true);
                }
                WriteLog(string.Format("[OBTEZOInfo] Another Profile version would be released: dpv:{0}, cpv:{1}", dpv, cpv), forceWriteLogBothDbgRel: true);

                // Only an equal app compatible version installs the package: backup first, then
                // update, then registry import. If the backup fails, res stays UNKOWN and no files
                // are replaced.
                if (dacv.Equals(cacv))
                {
                    /// <summary>
                    /// Install downloaded profile
                    /// </summary>
                    WriteLog(string.Format("[OBTEZOInfo] ACV is up to date: dacv:{0}, cacv:{1}", dacv, cacv), forceWriteLogBothDbgRel: true);
                    // The update runs only after a successful backup, so RestoreBackup has a copy
                    // of the previous files to fall back on.
                    if (BackupConfig() == 0)
                    {
                        if (UpdateConfig() == 0)
                        {
                            res = OBTEZO_RESULT.OBTEZO_RESULT_UPDATE_COMPLETED;
                        }
                        WriteLog(string.Format("[OBTEZOInfo] Profile is updated: res:{0}", res), forceWriteLogBothDbgRel: true);
                    }
                    if (res == OBTEZO_RESULT.OBTEZO_RESULT_UPDATE_COMPLETED)
                    {
                        installRegistory();
                        WriteLog(string.Format("[OBTEZOInfo] Reg is updated: res:{0}", res), forceWriteLogBothDbgRel: true);
                    }
                }
                else
                {
                    if (dacv < cacv)
                    {
                        WriteLog("[OBTEZOErr] Downloaded App compatible version is older than current;", forceWriteLogBothDbgRel: true);
                    }
                    WriteLog(string.Format("[OBTEZOInfo] Another App version would be released: dacv:{0}, cacv:{1}", dacv, cacv), forceWriteLogBothDbgRel: true);
                    WriteLog(string.Format
                        ("[OBTEZOInfo] ACV status:\n" +
                        "                                            skip flag: {0}, " +
                        "LastSkippedVer: {1}, " +
                        "SystemMenu: {2}",
                        doSkip,
                        lastSkippedVer,
                        fromSysMenu),
                        forceWriteLogBothDbgRel: true);

                    /// <summary>
                    /// Reset Skip flag first because there's going to be another version...
                    /// </summary>
                    res = OBTEZO_RESULT.OBTEZO_RESULT_ALREADY_UP_TO_DATE;
                    // This is the default when the skip request is honoured and the offered
                    // version is not newer than the one skipped last.
                    WriteLog(string.Format("[OBTEZOInfo] set Skip process: res:{0}", res), forceWriteLogBothDbgRel: true);

                    // Example: doSkip false (or fromSysMenu true) gives NEW_VERSION_AVAILABLE (2),
                    // and dacv is stored as "F2" text, so 2.5 becomes "2.50".
                    if (!doSkip | fromSysMenu)
                    {
                        res = OBTEZO_RESULT.OBTEZO_RESULT_NEW_VERSION_AVAILABLE;
                        WriteLog(string.Format("[OBTEZOInfo] Show update guide dialog: res:{0}", res), forceWriteLogBothDbgRel: true);
                        //Show update guide dialog
                        UpdateXml("LastSkippedVer", dacv.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                    }

                    // The comparison uses the lastSkippedVer field, which UpdateXml does not
                    // change. Example: dacv 2.0 with "1.50" stored gives RESET_CHECKBOX (5) and
                    // stores "2.00"; the next run reads "2.00", is not greater, and falls back to
                    // ALREADY_UP_TO_DATE or NEW_VERSION_AVAILABLE.
                    if (dacv > double.Parse(lastSkippedVer, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture))
                    {
                        res = OBTEZO_RESULT.OBTEZO_RESULT_NEW_VERSION_AVAILABLE_RESET_CHECKBOX;
                        WriteLog(string.Format("[OBTEZOInfo] Show update guide dialog: res:{0}", res), forceWriteLogBothDbgRel: true);
                        //Show update guide dialog
                        UpdateXml("LastSkippedVer", dacv.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
            return (int)res;
        }

        /// <summary>
        /// Reads a registry export style text file line by line and writes its values under
        /// HKEY_LOCAL_MACHINE. Every failure, including a missing file or a process without
        /// administrator rights, is logged and swallowed. Callers cannot tell whether the import
        /// worked.
        /// </summary>
        public void installRegistory()
        {
            WriteLog("[OBTEZOInfo] installRegistory start", forceWriteLogBothDbgRel: true);
            string registry = Path.Combine(registryPath, registryFile);
            WriteLog("[OBTEZOInfo] registryFile: " + registry);
            RegistryKey hKey = null;
            try
            {
                if (!System.IO.File.Exists(registry))
                {
                    WriteLog("[OBTEZOErr] Registry file not found.", forceWriteLogBothDbgRel: true);
                    throw new Exception("[OBTEZOErr] Registry file not found.");
                }

                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(id);
                // Writing under HKEY_LOCAL_MACHINE needs an elevated process, so a
                // non-administrator run stops here before any key is opened.
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    WriteLog("[OBTEZOErr] Not Admin.", forceWriteLogBothDbgRel: true);
                    throw new Exception("[OBTEZOErr] Not Admin.");
                }

                string[] regLines = System.IO.File.ReadAllLines(registry);
                string currentKey = null;

                WriteLog(string.Format("[OBTEZOInfo] {0} lines is read", regLines.Length), forceWriteLogBothDbgRel: true);
                foreach (string line in regLines)
                {
                    WriteLog("[OBTEZOInfo] line: " + line, forceWriteLogBothDbgRel: true);
                    // Blank lines and lines starting with "//" are ignored; any other line without
                    // "=" that is not a section header is logged as skipped.
                    if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("//"))
                    {
                        // start reading till the end of registry
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            currentKey = line.Trim('[', ']');
                            WriteLog("[OBTEZOInfo] currentKey: " + currentKey, forceWriteLogBothDbgRel: true);
                            // Each new section header flushes and closes the key opened for the
                            // previous section before another one is opened.
                            if (hKey != null)
                            {
                                hKey.Flush();
                                hKey.Close();
                                hKey = null;
                            }
                            // Only HKEY_LOCAL_MACHINE headers open a key. Other hives leave hKey
                            // null, and the next value line under them throws, which ends the
                            // whole import.
                            if (currentKey.StartsWith("HKEY_LOCAL_MACHINE"))
                            {
                                currentKey = currentKey.Substring("HKEY_LOCAL_MACHINE\\".Length);
                                WriteLog("[OBTEZOInfo] currentKey fixed: " + currentKey, forceWriteLogBothDbgRel: true);
                                RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                                if (baseKey != null)
                                {
                                    WriteLog("[OBTEZOInfo] loacalMachine key opened", forceWriteLogBothDbgRel: true);
                                    RegistrySecurity rs = new RegistrySecurity();
                                    // Access rules for a newly created key: LocalSystem and
                                    // Administrators get full control, Users get read access, and
                                    // the creator owner gets full control over child keys only.
                                    rs.SetAccessRule(
                                    new RegistryAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                    RegistryRights.FullControl,
                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                    PropagationFlags.None,
                                    AccessControlType.Allow));
                                    rs.SetAccessRule(
                                    new RegistryAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                    RegistryRights.FullControl,
                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                    PropagationFlags.None,
                                    AccessControlType.Allow));
                                    rs.SetAccessRule(
                                    new RegistryAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                    RegistryRights.ExecuteKey,
                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                    PropagationFlags.None,
                                    AccessControlType.Allow));
                                    rs.SetAccessRule(
                                    new RegistryAccessRule(
                                    new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
                                    RegistryRights.FullControl,
                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                    PropagationFlags.InheritOnly,
                                    AccessControlType.Allow));
                                    // CreateSubKey opens the key when it already exists and
                                    // creates it otherwise, returning a handle that can write to
                                    // the whole subtree.
                                    hKey = baseKey.CreateSubKey(
                                        currentKey,
                                        RegistryKeyPermissionCheck.ReadWriteSubTree,
                                        rs);

                                    if (hKey != null)
                                    {
                                        WriteLog("[OBTEZOInfo] current key opened", forceWriteLogBothDbgRel: true);
                                    }
                                    else
                                    {
                                        WriteLog(string.Format("[OBTEZOErr] key {0} is null", hKey), forceWriteLogBothDbgRel: true);
                                    }
                                    baseKey.Close();
                                }
                            }
                            continue;
                        }

                        // start reading the value
                        if (currentKey != null && line.Contains("="))
                        {
                            // The line is split at the first "=" only, so an "=" inside a string
                            // value stays in the value; the quotes around the name are trimmed
                            // off.
                            string[] line_split = line.Split(new[] { '=' }, 2);
                            string name = line_split[0].Trim('\"');
                            string value = line_split[1];
                            WriteLog(string.Format("[OBTEZOInfo] currentkey {0} of {1} is updating", currentKey, hKey), forceWriteLogBothDbgRel: true);
                            if (hKey == null)
                            {
                                WriteLog("[OBTEZOErr] Failed to create/open registry key: " + currentKey, forceWriteLogBothDbgRel: true);
                                throw new Exception("[OBTEZOErr] Failed to create/open registry key");
                            }

                            // is the value dword type or string?
                            if (value.StartsWith("dword:"))
                            {
                                WriteLog("[OBTEZOInfo] pass 1", forceWriteLogBothDbgRel: true);
                                // The text after "dword:" is read as hex: "0000000a" gives 10, and
                                // "ffffffff" gives -1, which is stored as the DWORD bit pattern
                                // 0xFFFFFFFF.
                                int intValue = System.Convert.ToInt32(value.Substring(6), 16);
                                hKey.SetValue(name, intValue, RegistryValueKind.DWord);
                            }
                            else if (value.StartsWith("\""))
                            {
                                WriteLog("[OBTEZOInfo] pass 2", forceWriteLogBothDbgRel: true);
                                // The first and last characters, the surrounding quotes, are
                                // dropped. Escaped quotes and doubled backslashes are then
                                // reduced, so "C:\\dir" is stored as C:\dir.
                                string stringValue = value.Substring(1, value.Length - 2);
                                stringValue = stringValue.Replace("\\\"", "\"");
                                stringValue = stringValue.Replace("\\\\", "\\");
                                WriteLog("[OBTEZOInfo] SetValue: name: " + name + ", stringValue: " + stringValue, forceWriteLogBothDbgRel: true);

                                hKey.SetValue(name, stringValue, RegistryValueKind.String);
                            }
                            else
                            {
                                WriteLog("[OBTEZOErr] Unrecognized value.", forceWriteLogBothDbgRel: true);
                            }
                            hKey.Flush();
                            hKey.GetValue(name);
                        }
                        else
                        {
                            WriteLog("[OBTEZOInfo] skipped line: " + line, forceWriteLogBothDbgRel: true);
                        }
                    }
                }

                /// <summary>
                /// Close the last registration
                /// </summary>
                if (hKey != null)
                {
                    hKey.Flush();
                    hKey.Close();
                }
                /// <summary>
                /// End Registory installation
                /// </summary>
            }
            catch (Exception ex)
            {
                // Also closes a key left open by a failure part-way through a section, so the
                // handle is not kept until the object is finalized.
                WriteLog("[OBTEZODebug] tracing", forceWriteLogBothDbgRel: true);
                WriteLog(ex.Message, forceWriteLogBothDbgRel: true);
                if (hKey != null)
                {
                    hKey.Close();
                }
            }
            WriteLog("[OBTEZOInfo] installRegistory end\n");
        }

        /// <summary>
        /// Writes each access rule on the key, explicit and inherited, to the log, with identities
        /// shown as security identifiers rather than account names.
        /// </summary>
        public void CheckRegistryPermissions(RegistryKey key)
        {
            AuthorizationRuleCollection rules = key.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (RegistryAccessRule rule in rules)
            {
                WriteLog(string.Format("[OBTEZOInfo] Identity: {0}", rule.IdentityReference), forceWriteLogBothDbgRel: true);
                WriteLog(string.Format("[OBTEZOInfo] Rights: {0}", rule.RegistryRights), forceWriteLogBothDbgRel: true);
                WriteLog(string.Format("[OBTEZOInfo] AccessControlType: {0}", rule.AccessControlType), forceWriteLogBothDbgRel: true);
                WriteLog(string.Format("[OBTEZOInfo] InheritanceFlags: {0}", rule.InheritanceFlags), forceWriteLogBothDbgRel: true);
                WriteLog("---");
            }
        }
    }
}

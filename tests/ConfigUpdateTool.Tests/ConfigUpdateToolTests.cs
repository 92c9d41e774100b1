/*
 * Runs the built ConfigUpdateTool as a child Mono process inside a throwaway folder and checks its
 * exit codes, its standard output, the profile files in the work dir, values in the settings XML
 * files and values in Mono's registry. The constructor copies the tool's build output into an
 * install dir, creates an empty home/OBTEZO work dir, points ServerURL at a port nothing listens
 * on, and clears the registry key; Dispose stops any server and deletes the folder. Tests that
 * need updates call StartServer first, which publishes an edited copy of the example package and
 * points ServerURL at it. Each Run overwrites the output field, so output checks refer to the
 * latest Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.Win32;
using OtaServer;
using Xunit;

namespace ConfigUpdateTool.Tests
{
    /// <summary>
    /// Each test runs the built tool under Mono as its users do, from a fresh install folder and
    /// with a fresh home. One class, because the tests share Mono's registry.
    /// </summary>
    public class ConfigUpdateToolTests : IDisposable
    {
        private const string RegistryKeyPath = @"SOFTWARE\OBTEZO";
        /// <summary>
        /// The files AssertProfileIs compares as text between an expected folder and the work dir.
        /// </summary>
        private static readonly string[] ProfileFiles = { "ConfigVersion.xml", "OBTEZO.ini", "OBTEZO.reg" };
        private static readonly string TestBuildDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Five levels above the test build output, so this reaches the repository root only when
        /// that output sits three folders below tests/ConfigUpdateTool.Tests.
        /// </summary>
        private static readonly string RepoDir = Path.GetFullPath(Path.Combine(TestBuildDir, "../../../../.."));
        /// <summary>
        /// Swaps the test project's path segment for src, e.g.
        /// repo/tests/ConfigUpdateTool.Tests/bin/Debug/x/ becomes repo/src/bin/Debug/x/, so the
        /// tool must be built with the same output layout under src.
        /// </summary>
        private static readonly string ToolBuildDir = TestBuildDir.Replace(Path.Combine("tests", "ConfigUpdateTool.Tests"), "src");
        private static readonly string ShippedProfile = Path.Combine(RepoDir, "src", "Backup");
        private static readonly string ExamplePackage = Path.Combine(RepoDir, "stubs", "update");

        private readonly string root;
        private readonly string installDir;
        private readonly string home;
        private readonly string workDir;
        private readonly string installSettings;
        private readonly string workSettings;
        /// <summary>
        /// Stays null unless StartServer runs; Dispose stops it only when it is set.
        /// </summary>
        private UpdateServer server;
        private string output;

        public ConfigUpdateToolTests()
        {
            // A new GUID per instance keeps every test's install, home and package folders apart.
            root = Path.Combine(Path.GetTempPath(), "ConfigUpdateToolTests-" + Guid.NewGuid().ToString("N"));
            installDir = Path.Combine(root, "install");
            home = Path.Combine(root, "home");
            workDir = Path.Combine(home, "OBTEZO");
            installSettings = Path.Combine(installDir, "ConfigUpdateTool.xml");
            workSettings = Path.Combine(workDir, "ConfigUpdateTool.xml");
            // Creating workDir also creates home; the work dir starts empty, so the tool's first
            // run has no settings or profile to reuse.
            Directory.CreateDirectory(workDir);
            // Copies top-level files only, and installSettings must be among them, because
            // SetValue below loads it and throws if it is missing.
            CopyFiles(ToolBuildDir, installDir);
            // Nothing listens there unless a test starts the update server stand-in.
            SetValue(installSettings, "ServerURL", "http://127.0.0.1:" + FreePort() + "/");
            // Passing false makes a missing key no error; clearing the key means RegistryValue
            // sees only what this test's runs wrote.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyPath, false);
        }

        public void Dispose()
        {
            if (server != null)
            {
                server.Stop();
            }
            // Recursive, so it also removes the package copy and its zip made by StartServer.
            Directory.Delete(root, true);
        }

        [Fact]
        public void WrongArgumentCountExitsWith4()
        {
            Assert.Equal(4, Run("0"));
        }

        [Fact]
        public void FirstRunCopiesSettingsAndRestoresShippedProfile()
        {
            // The first run checks for updates at once, and nothing listens on ServerURL.
            Assert.Equal(4, Run("0", "0"));
            Assert.Equal("1.00", GetValue(workSettings, "LastVersion"));
            AssertProfileIs(ShippedProfile);
            Assert.Equal("Standard", RegistryValue("ProfileName"));
            Assert.Equal(1, RegistryValue("ProfileLevel"));
        }

        [Fact]
        public void IntervalSkipsTheCheckUnlessTheSecondArgumentAsks()
        {
            // This first run creates workSettings; SetValue on that file would throw before it
            // exists.
            Run("0", "0");
            // Same yyyyMMdd form as the UpdateDate check further down compares against.
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
            SetValue(workSettings, "CheckDate", yesterday);
            Assert.Equal(1, Run("0", "0"));
            Assert.DoesNotContain("GetServerResponse start", output);
            // A skipped run keeps the last check's date, so daily runs still reach the interval.
            Assert.Equal(yesterday, GetValue(workSettings, "CheckDate"));
            // The second argument 1 forces the check despite the interval, and with nothing
            // listening on ServerURL the run fails with exit code 4.
            Assert.Equal(4, Run("0", "1"));
            Assert.Contains("Failed to connect to server", output);
            AssertProfileIs(ShippedProfile);
        }

        [Fact]
        public void MissingProfileFileIsRestoredFromTheWorkDirBackup()
        {
            Run("0", "0");
            // With the install folder's Backup.zip gone, the only copy the tool has left is the
            // one in the work dir.
            File.Delete(Path.Combine(installDir, "Backup.zip"));
            File.Delete(Path.Combine(workDir, "OBTEZO.ini"));
            Assert.Equal(1, Run("0", "0"));
            AssertProfileIs(ShippedProfile);
        }

        [Fact]
        public void RaisedLastVersionReplacesSettingsAndRestoresShippedProfile()
        {
            Run("0", "0");
            // Edits the work copy so the assertion below can show it was replaced by the shipped
            // one.
            File.WriteAllText(Path.Combine(workDir, "OBTEZO.ini"), "edited");
            // Raises the install settings' LastVersion above the 1.00 the first run copied to the
            // work dir.
            SetValue(installSettings, "LastVersion", "1.01");
            Run("0", "0");
            Assert.Equal("1.01", GetValue(workSettings, "LastVersion"));
            AssertProfileIs(ShippedProfile);
        }

        [Fact]
        public void TestModeInstallsTestProfileOrExitsWithItsErrorNumber()
        {
            // A TestProfile folder in the work dir puts the tool in test mode; it holds the
            // example package's files.
            string testDir = Path.Combine(workDir, "TestProfile");
            CopyFiles(ExamplePackage, testDir);
            Assert.Equal(3, Run("0", "0"));
            AssertProfileIs(ExamplePackage);
            Assert.Equal("Advanced", RegistryValue("ProfileName"));
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), GetValue(workSettings, "UpdateDate"));
            Assert.Equal("1", GetValue(workSettings, "UpdateCount"));

            // An error.txt holding a number makes the next run exit with that number instead of
            // installing.
            File.WriteAllText(Path.Combine(testDir, "error.txt"), "7");
            Assert.Equal(7, Run("0", "0"));
        }

        [Fact]
        public void UpdateWithTheSameAppCompatibleVersionIsInstalled()
        {
            string package = StartServer("1.10", "1.00");
            Assert.Equal(3, Run("0", "0"));
            AssertProfileIs(package);
            Assert.Equal("Advanced", RegistryValue("ProfileName"));
            Assert.Equal(2, RegistryValue("ProfileLevel"));
            Assert.Equal("1.10", GetValue(workSettings, "LatestVersion"));
            // The work dir's Backup.zip must hold the profile as it was before the update, which
            // is the shipped one restored by this same first run.
            using (ZipArchive backup = ZipFile.OpenRead(Path.Combine(workDir, "Backup.zip")))
            using (StreamReader ini = new StreamReader(backup.GetEntry("OBTEZO.ini").Open()))
            {
                Assert.Equal(File.ReadAllText(Path.Combine(ShippedProfile, "OBTEZO.ini")), ini.ReadToEnd());
            }
        }

        [Fact]
        public void UpdateMissingAProfileFileIsNotReportedAsCompleted()
        {
            // Publishes the package without OBTEZO.reg.
            StartServer("1.10", "1.00", "OBTEZO.reg");
            Assert.Equal(4, Run("0", "0"));
            Assert.DoesNotContain("Reg is updated", output);
        }

        [Fact]
        public void ServerAtTheCurrentVersionFetchesNothing()
        {
            StartServer("1.00", "1.00");
            Assert.Equal(1, Run("0", "0"));
            Assert.False(File.Exists(Path.Combine(workDir, "Update.zip")));
        }

        [Fact]
        public void NewApplicationVersionIsOfferedAndSkippedNotInstalled()
        {
            // AppCompatibleVersion 2.00 differs from the app's 1.00, so the package needs a newer
            // application.
            StartServer("1.10", "2.00");
            // An interval of zero days makes every run check the server.
            SetValue(installSettings, "IntervalDay", "0");
            Assert.Equal(5, Run("0", "0"));
            Assert.Equal("2.00", GetValue(workSettings, "LastSkippedVer"));
            // After the skip, first argument 1 gives exit 1 and a forced check gives 2; the
            // assertion below shows neither run installs the package.
            Assert.Equal(1, Run("1", "0"));
            Assert.Equal(2, Run("0", "1"));
            AssertProfileIs(ShippedProfile);
        }

        [Fact]
        public void RunningApplicationStopsTheUpdateBeforeDownload()
        {
            StartServer("1.10", "1.00");
            XElement settings = XElement.Load(installSettings);
            // Makes the tool watch for a process named sleep, which the sleep 60 started below
            // keeps running for the whole run.
            settings.Add(new XElement("section",
                new XElement("type", "WinProcess"), new XElement("name", "sleep"), new XElement("value", "0")));
            settings.Save(installSettings);
            using (Process sleep = Process.Start("sleep", "60"))
            {
                try
                {
                    Assert.Equal(4, Run("0", "0"));
                }
                finally
                {
                    // Runs even when the assertion fails, so no sleep process outlives the test.
                    sleep.Kill();
                }
            }
            Assert.False(File.Exists(Path.Combine(workDir, "Update.zip")));
        }

        [Fact]
        public void DamagedDownloadIsRejectedByTheHashCheck()
        {
            File.AppendAllText(StartServer("1.10", "1.00") + ".zip", "damaged");
            Assert.Equal(4, Run("0", "0"));
            Assert.Matches(@"File Hash \[\w+\]/\[\w+\] Unmatch", output);
            AssertProfileIs(ShippedProfile);
        }

        private int Run(params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so none may contain a space; the
            // relative exe name resolves against WorkingDirectory.
            ProcessStartInfo start = new ProcessStartInfo("mono", "ConfigUpdateTool.exe " + string.Join(" ", args))
            {
                WorkingDirectory = installDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Makes Mono ignore case and separator differences in the paths the tool opens.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The tool's work dir resolves under this HOME, which is why workDir is home/OBTEZO.
            start.EnvironmentVariables["HOME"] = home;
            using (Process tool = Process.Start(start))
            {
                // Reading all of stdout before WaitForExit keeps a full pipe buffer from blocking
                // the child while the test waits on it.
                output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return tool.ExitCode;
            }
        }

        /// <summary>Starts the update server stand-in on a copy of the example package, less the files left out; returns that copy.</summary>
        private string StartServer(string version, string appCompatibleVersion, params string[] leftOut)
        {
            // A fixed path, so StartServer works once per test: a second call would throw when
            // CopyFiles finds files already there.
            string package = Path.Combine(root, "update");
            CopyFiles(ExamplePackage, package);
            foreach (string name in leftOut)
            {
                File.Delete(Path.Combine(package, name));
            }
            SetValue(Path.Combine(package, "ConfigVersion.xml"), "AppCompatibleVersion", appCompatibleVersion);
            int port = FreePort();
            server = new UpdateServer(port, package, version);
            server.Start();
            // Replaces the dead port set by the constructor, so the tool reaches this server.
            SetValue(installSettings, "ServerURL", "http://127.0.0.1:" + port + "/");
            return package;
        }

        private void AssertProfileIs(string expectedDir)
        {
            foreach (string name in ProfileFiles)
            {
                Assert.Equal(File.ReadAllText(Path.Combine(expectedDir, name)), File.ReadAllText(Path.Combine(workDir, name)));
            }
        }

        private static object RegistryValue(string name)
        {
            // Mono caches an open key's values: open it anew each time.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
            {
                // Gives null when no run has created the key; DWORD values come back boxed as int,
                // which the ProfileLevel checks compare against.
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>The value of the entry named so in a settings file or a ConfigVersion.xml.</summary>
        private static string GetValue(string xmlPath, string name)
        {
            // Expects a root whose children each have name and value elements; Single throws when
            // no entry or more than one has that name.
            return XElement.Load(xmlPath).Elements().Single(e => e.Element("name").Value == name).Element("value").Value;
        }

        private static void SetValue(string xmlPath, string name, string value)
        {
            XElement xml = XElement.Load(xmlPath);
            // Only changes an entry that already exists; a missing name throws and nothing is
            // added.
            xml.Elements().Single(e => e.Element("name").Value == name).Element("value").Value = value;
            xml.Save(xmlPath);
        }

        private static void CopyFiles(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                // File.Copy here does not overwrite, so an existing target file throws, and
                // subfolders are skipped.
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)));
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; it is released at Stop, so another process
            // could take it before it is used.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}

/*
 * Runs each launcher job end to end. Every test writes a package config and the files it names
 * into a fresh temporary folder. It runs the task through PackageConfigReader, TaskFactory and the
 * real registry and execution handlers, then checks exit codes, task logs, the common log and
 * registry values. Each instance has its own temporary root and its own registry branch under
 * SOFTWARE\VelvenorTests, and Dispose removes both, so restore state never carries over between
 * tests. One test instead starts the built executable under mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Velvenor.NetEcm.Launcher;
using Velvenor.NetEcm.Launcher.Core;
using Xunit;

// Tasks change the process's current directory, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velvenor.NetEcm.Launcher.Tests
{
    /// <summary>
    /// Each job of the launcher, run through the real classes as Core.Launcher joins them after the
    /// licence check, on package configs and files that the tests write. The Windows programs that
    /// the settings name are the stand-ins in stubs/bin.
    /// </summary>
    public class LauncherJobsTests : IDisposable
    {
        /// <summary>
        /// This field is static so that the search runs only once. Static field initializers run
        /// before the static constructor body, so the PATH change below can already use it.
        /// </summary>
        private static readonly string repositoryRoot = FindRepositoryRoot();

        /// <summary>
        /// A new GUID per instance keeps each test's files apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "netecm-tests", Guid.NewGuid().ToString("N"));
        private readonly string packageDir;
        private readonly string logDir;
        private readonly string copyDir;
        /// <summary>
        /// A separate registry branch per test, so the resume and "already processed" checks see
        /// only this test's own runs.
        /// </summary>
        private readonly string pathRegistry = @"SOFTWARE\VelvenorTests\" + Guid.NewGuid().ToString("N");
        private readonly RecordingOpenProcessHandler openProcessHandler = new RecordingOpenProcessHandler();
        /// <summary>
        /// This is the subkey and log-file prefix that WritePackage's metadata is expected to
        /// produce; RegistryValue and TaskLog look records up by it.
        /// </summary>
        private const string ProductKey = "Acme_Tool_1.0_1_P_EN_x64";

        static LauncherJobsTests()
        {
            // The settings name the Windows programs; here they are found through stubs/bin.
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending puts this folder ahead of every other PATH entry. The change holds for
            // the whole test process and the child processes it starts.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repositoryRoot, "stubs", "bin") + Path.PathSeparator + path);
        }

        public LauncherJobsTests()
        {
            packageDir = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;
            logDir = Directory.CreateDirectory(Path.Combine(root, "log")).FullName;
            copyDir = Directory.CreateDirectory(Path.Combine(root, "copy")).FullName;
        }

        public void Dispose()
        {
            // The current directory is moved away first, since a task may have left it inside the
            // folder that is about to be deleted.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(root, true);
            // Passing false means no error when nothing was written to the branch, as in the mono
            // test.
            Registry.LocalMachine.DeleteSubKeyTree(pathRegistry, false);
        }

        #region Helpers

        private static string FindRepositoryRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs up from the test binaries until a folder holds stubs/bin. At the file-system
            // root GetDirectoryName returns null and Path.Combine then throws, so a missing folder
            // ends in an exception rather than an endless loop.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin")))
            {
                // BaseDirectory usually ends with a separator. Without the trim, GetDirectoryName
                // would return the same folder instead of its parent.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        private class RecordingOpenProcessHandler : IOpenProcessHandler
        {
            /// <summary>
            /// Names from every call in one test instance are collected, so a second run in the
            /// same test appends to the first run's list.
            /// </summary>
            public List<string> ProcessNames = new List<string>();

            public void ManageProcesses(MetadataInfo metadataInfo, IEnumerable<string> processNames)
            {
                ProcessNames.AddRange(processNames);
            }
        }

        private LauncherAppConfig CreateLauncherAppConfig(bool performHWInv)
        {
            // These are the success exit codes per process type; Msi also accepts 1641 and 3010. A
            // package can list its own successExitCodes, as the Vbs case expecting 42 shows.
            var exitCodes = new[] { 0 };
            // The key text is never parsed, because Run starts after the licence check. Execution
            // blocking is enabled, so every run also goes through Cleanup.
            return new LauncherAppConfig("no key", pathRegistry, logDir, copyDir, performHWInv,
                new ApplicationExecutionHandlerConfig(true, "ApplicationExecutionHandler.exe"),
                new OpenProcessHandlerConfig(true, 300, "OpenProcessHandler.exe"),
                new ScriptProcessConfig(exitCodes, true),
                new VbsProcessConfig("wscript.exe", true, exitCodes),
                new PowerShellProcessConfig("powershell.exe", true, exitCodes),
                new CmdProcessConfig("cmd.exe", true, exitCodes),
                new MsiProcessConfig("msiexec.exe", true, new[] { 0, 1641, 3010 }));
        }

        /// <summary>
        /// Writes a package config whose metadata gives ProductKey, with the given tasks.
        /// </summary>
        private string WritePackage(string tasks)
        {
            string file = Path.Combine(packageDir, "package.xml");
            // The metadata fields are meant to give ProductKey, and installationType 'P' appears
            // as "Physical" in the common log line.
            File.WriteAllText(file, "<package><metadata><manufacturer value='Acme'/><productName value='Tool'/>" +
                "<version value='1.0'/><packageVersion value='1'/><installationType value='P'/>" +
                "<language value='EN'/><architecture value='x64'/></metadata>" + tasks + "</package>");
            return file;
        }

        private string WriteFile(string name, string text, bool executable = false)
        {
            string file = Path.Combine(packageDir, name);
            // Line endings become LF so that a script with a #! line runs. The chmod call assumes
            // a Unix host.
            File.WriteAllText(file, text.Replace("\r\n", "\n"));
            if (executable)
            {
                Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
            }
            return file;
        }

        private int Run(TaskAction taskAction, bool performHWInv = false)
        {
            LauncherAppConfig launcherAppConfig = CreateLauncherAppConfig(performHWInv);
            // Mirrors Launcher.Exec after its licence check: the package is read with the same
            // settings, and Cleanup runs in finally.
            PackageConfig packageConfig = new PackageConfigReader().Read(Path.Combine(packageDir, "package.xml"), launcherAppConfig);
            var registryHelper = new RegistryHelper();
            var applicationExecutionHandler = new ApplicationExecutionHandler(launcherAppConfig.ApplicationExecutionHandlerConfig, registryHelper);
            try
            {
                // The same recording handler is passed on every call, so reports from several runs
                // in one test accumulate.
                return TaskFactory.CreateTask(taskAction, packageDir, launcherAppConfig, packageConfig,
                    registryHelper, applicationExecutionHandler, openProcessHandler).Exec();
            }
            finally
            {
                applicationExecutionHandler.Cleanup();
            }
        }

        private string RegistryValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(pathRegistry + @"\" + ProductKey))
            {
                // Returns null both when no task wrote a record and when the record lacks that
                // value.
                return key == null ? null : (string)key.GetValue(name);
            }
        }

        private string TaskLog(TaskAction taskAction, string suffix = "")
        {
            // A pattern such as ProductKey_*_Install_MSI.log picks one kind of log. Sorting by
            // name gives a fixed order when several runs left files of that kind.
            string pattern = string.Format("{0}_*_{1}{2}.log", ProductKey, taskAction, suffix);
            return string.Concat(Directory.GetFiles(logDir, pattern).OrderBy(x => x).Select(File.ReadAllText));
        }

        private string[] CommonLog()
        {
            // The tests read the only line after a single run, or the last line after several.
            return File.ReadAllLines(Path.Combine(logDir, "_Launcher.log"));
        }

        #endregion

        [Fact]
        public void Start_ThroughMono_EndsAtArgumentsOrLicenceCheck()
        {
            // The configuration name, such as Debug, is the folder above the test's output folder.
            // The launcher's build is looked up under the same configuration.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            string exe = Path.Combine(repositoryRoot, "002_VelvenorNetEcmLauncherConfig", "src", "bin", configuration, "net48", "Velvenor.NetEcm.Launcher.exe");
            // This folder is created so that the log-directory check passes and the good run
            // reaches the licence check.
            Directory.CreateDirectory("/tmp/netecm/log");
            Func<string, Tuple<int, string>> start = args =>
            {
                var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, args));
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                // MONO_IOMAP=all lets Mono map backslashes and letter case in paths to files on
                // disk.
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process p = Process.Start(psi))
                {
                    // All output is read before WaitForExit, so a child that fills the pipe cannot
                    // stall the wait.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return Tuple.Create(p.ExitCode, output);
                }
            };

            // "Repair" matches no accepted action name, so the run ends at the arguments check.
            var bad = start("Repair " + WritePackage(""));
            // A Unix exit status keeps only the low 8 bits, so for example 99910 arrives as 99910
            // % 256 = 70.
            Assert.Equal(ExitCode.ERROR_READING_ARGUMENTS % 256, bad.Item1);
            Assert.Contains("Read launcher arguments failed", bad.Item2);

            // The action and package are valid, but KeyData.Parse throws for every key, so Exec
            // stops with ERROR_READING_LICENSE_KEY before the package is read.
            var good = start("Install " + WritePackage(""));
            Assert.Equal(ExitCode.ERROR_READING_LICENSE_KEY % 256, good.Item1);
            Assert.Contains("Read license key failed", good.Item2);
            Assert.Contains("Close application by exitCode '99910'", good.Item2);
        }

        [Fact]
        public void Install_Msi_WithTransformPatchCommandsAndHWInv()
        {
            WriteFile("setup.msi", "msi");
            WriteFile("setup.mst", "mst");
            WriteFile("fix.msp", "msp");
            WritePackage("<installTask type='Msi' fileName='setup.msi'>" +
                "<transforms><transform fileName='setup.mst'/></transforms><patches><patch fileName='fix.msp'/></patches>" +
                "<preRun type='Command' command=\"echo %ProductName% > ${GetLogFileName('x')}\"/>" +
                "<postRun type='Command' command='echo done >> post.txt'/></installTask>");

            Assert.Equal(0, Run(TaskAction.Install, performHWInv: true));

            // The preRun command expands %ProductName% and ${GetLogFileName('x')}, so "Tool" is
            // written into a task log with the suffix _x.
            Assert.Equal("Tool", TaskLog(TaskAction.Install, "_x").Trim());
            Assert.True(File.Exists(Path.Combine(packageDir, "post.txt")));
            string taskLog = TaskLog(TaskAction.Install);
            Assert.Contains(string.Format("TRANSFORMS=\"{0}\"", Path.Combine(packageDir, "setup.mst")), taskLog);
            Assert.Contains("start apply updates", taskLog);
            Assert.Contains("HW-Inv process completed successfully; exitCode='0'", taskLog);
            Assert.Contains("msiexec /i " + Path.Combine(packageDir, "setup.msi"), TaskLog(TaskAction.Install, "_MSI"));
            // The patch is applied through its own msiexec call, logged under the _MSP suffix.
            Assert.Contains("msiexec /update " + Path.Combine(packageDir, "fix.msp"), TaskLog(TaskAction.Install, "_MSP"));
            Assert.Equal("Install", RegistryValue("LastAction"));
            Assert.Equal("PostRunCompleted", RegistryValue("LastTaskStatus"));
            Assert.Equal("True", RegistryValue("Success"));
            Assert.EndsWith("; Acme; Tool; 1.0; 1; ; Physical; EN; x64; Install; Success", CommonLog().Single());
        }

        [Theory]
        [InlineData("Msp", "fix.msp", "msp", 0)]
        [InlineData("Script", "setup.sh", "#!/bin/sh\necho ran > ran.txt\nexit 0\n", 0)]
        [InlineData("PowerShell", "setup.ps1", "'ran' | Out-File ran.txt\nexit 0\n", 0)]
        [InlineData("Vbs", "my setup.vbs", "WScript.Quit 42\n", 42)]
        public void Install_OtherMainStepTypes(string type, string fileName, string content, int expectedExitCode)
        {
            WriteFile(fileName, content, executable: true);
            // The same file serves as both the main step and the patch, and every type lists 42 as
            // a success exit code.
            WritePackage(string.Format("<installTask type='{0}' fileName='{1}'><patches><patch fileName='{1}'/></patches>" +
                "<successExitCodes><exitCode value='42'/></successExitCodes></installTask>", type, fileName));

            // The Vbs script exits with 42, which the package counts as success. The task is
            // recorded as Success, yet 42 is still returned as the exit code.
            Assert.Equal(expectedExitCode, Run(TaskAction.Install));

            Assert.Equal("PostRunCompleted", RegistryValue("LastTaskStatus"));
            Assert.EndsWith("; Install; Success", CommonLog().Single());
            if (type == "Script" || type == "PowerShell")
            {
                Assert.True(File.Exists(Path.Combine(packageDir, "ran.txt")));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task Install_HiddenCommandWritingMuchOutput_Completes()
        {
            WriteFile("setup.vbs", "WScript.Quit 0\n");
            // The command writes 200000 bytes of output. The run must finish within 60 seconds
            // while that output is produced.
            WritePackage("<installTask type='Vbs' fileName='setup.vbs'><preRun type='Command' command='head -c 200000 /dev/zero'/></installTask>");

            System.Threading.Tasks.Task<int> run = System.Threading.Tasks.Task.Run(() => Run(TaskAction.Install));

            // WhenAny returns whichever task ends first, and Same checks that it was the run
            // rather than the delay.
            Assert.Same(run, await System.Threading.Tasks.Task.WhenAny(run, System.Threading.Tasks.Task.Delay(60000)));
            Assert.Equal(0, await run);
        }

        [Fact]
        public void Install_FailingStep_RerunResumesAfterLastFinishedStep_FinishedInstallRunsNoStep()
        {
            WriteFile("setup.vbs", "WScript.Quit 3\n");
            WritePackage("<installTask type='Vbs' fileName='setup.vbs'>" +
                "<preRun type='Command' command='echo pre >> steps.txt'/>" +
                "<postRun type='Command' command='echo post >> steps.txt'/></installTask>");
            string steps = Path.Combine(packageDir, "steps.txt");

            // The main step exits with 3, which is not a success code. preRun has written "pre",
            // postRun has not run, and the record holds PreRunCompleted with exit code 3.
            Assert.Equal(3, Run(TaskAction.Install));
            Assert.Equal(new[] { "pre" }, File.ReadAllLines(steps));
            Assert.Equal("PreRunCompleted", RegistryValue("LastTaskStatus"));
            Assert.Equal("3", RegistryValue("LastExitCode"));
            Assert.EndsWith("; Install; Error; exec install process failed (invalid exitCode; exitCode='3' successExitCodes='[0]')", CommonLog().Last());

            WriteFile("setup.vbs", "WScript.Quit 0\n");
            // The rerun resumes after the completed preRun: "pre" is not written again, and the
            // main step and postRun run.
            Assert.Equal(0, Run(TaskAction.Install));
            Assert.Equal(new[] { "pre", "post" }, File.ReadAllLines(steps));
            Assert.Equal("PostRunCompleted", RegistryValue("LastTaskStatus"));

            // The third run finds Install at PostRunCompleted and runs no step at all.
            Assert.Equal(0, Run(TaskAction.Install));
            Assert.Equal(new[] { "pre", "post" }, File.ReadAllLines(steps));
            Assert.Contains("install process already processed, skip install process", TaskLog(TaskAction.Install));
        }

        [Fact]
        public void Conditions_ForbiddenRunningOrRequiredMissing_Give99906()
        {
            WriteFile("setup.vbs", "WScript.Quit 0\n");
            // A running sleep process violates the condition that forbids it. The process is
            // killed in finally whether the assertions pass or fail.
            using (Process sleep = Process.Start("sleep", "30"))
            {
                try
                {
                    WritePackage("<installTask type='Vbs' fileName='setup.vbs'><conditions>" +
                        "<condition type='Process' resource='sleep.exe' allowed='false'/></conditions></installTask>");
                    Assert.Equal(ExitCode.ERROR_WHILE_CHECKING_CONDITIONS, Run(TaskAction.Install));
                    // The blocking process name is passed to the open-process handler.
                    Assert.Equal(new[] { "sleep.exe" }, openProcessHandler.ProcessNames);
                }
                finally
                {
                    sleep.Kill();
                    sleep.WaitForExit();
                }
            }

            WritePackage("<installTask type='Vbs' fileName='setup.vbs'><conditions>" +
                "<condition type='Process' resource='no-such-program.exe' allowed='true'/></conditions></installTask>");
            Assert.Equal(ExitCode.ERROR_WHILE_CHECKING_CONDITIONS, Run(TaskAction.Install));
            // Still only one entry: the missing required program is not reported, and the list
            // holds only the earlier sleep.exe.
            Assert.Single(openProcessHandler.ProcessNames);
            Assert.Contains("check condition failed; resource='no-such-program.exe' allowed='True'", TaskLog(TaskAction.Install));
        }

        [Fact]
        public void Uninstall_AfterInstall_DeletesLocalCopy()
        {
            WriteFile("setup.msi", "msi");
            WritePackage("<installTask type='Msi' fileName='setup.msi' createLocalCopy='true'/>" +
                "<uninstallTask type='Msi' fileName='setup.msi'/>");
            string localCopy = Path.Combine(copyDir, ProductKey);

            // createLocalCopy makes the install copy the package below copyDir\ProductKey and
            // record CreateLocalCopy as True.
            Assert.Equal(0, Run(TaskAction.Install));
            Assert.True(File.Exists(Path.Combine(localCopy, "setup.msi")));
            Assert.Equal("True", RegistryValue("CreateLocalCopy"));

            // Uninstall runs msiexec /x on the local copy, deletes that copy and records
            // CreateLocalCopy as False.
            Assert.Equal(0, Run(TaskAction.Uninstall));
            Assert.False(Directory.Exists(localCopy));
            Assert.Contains("msiexec /x " + Path.Combine(localCopy, "setup.msi"), TaskLog(TaskAction.Uninstall, "_MSI"));
            Assert.Equal("Uninstall", RegistryValue("LastAction"));
            Assert.Equal("PostRunCompleted", RegistryValue("LastTaskStatus"));
            Assert.Equal("False", RegistryValue("CreateLocalCopy"));
            Assert.EndsWith("; Uninstall; Success", CommonLog().Last());
        }

        [Fact]
        public void Uninstall_NothingRecordedGives99905_NoUninstallTaskGives0()
        {
            WriteFile("setup.msi", "msi");
            WritePackage("<installTask type='Msi' fileName='setup.msi'/><uninstallTask type='Msi' fileName='setup.msi'/>");
            // An uninstall task with no earlier record gives ERROR_INVALID_RESTORE_INFORMATIONS.
            Assert.Equal(ExitCode.ERROR_INVALID_RESTORE_INFORMATIONS, Run(TaskAction.Uninstall));
            Assert.Contains("invalid restore informations", TaskLog(TaskAction.Uninstall));

            WritePackage("<installTask type='Msi' fileName='setup.msi'/>");
            // Without an uninstall task, the run returns 0 and writes no record.
            Assert.Equal(0, Run(TaskAction.Uninstall));
            Assert.Null(RegistryValue("LastAction"));
        }

        [Theory]
        [InlineData("<package><installTask type='Msi' fileName='setup.msi'/></package>")]
        [InlineData("<package><metadata><manufacturer value='Acme'/><productName value='Tool'/><version value='1.0'/><packageVersion value='1'/><installationType value='P'/><language value='EN'/><architecture value='x64'/></metadata><installTask type='Msi' fileName='setup.msi'/><uninstallTask type='Msp' fileName='fix.msp'/></package>")]
        [InlineData("<package><metadata><manufacturer value='Acme'/><productName value='Tool'/><version value='1.0'/><packageVersion value='1'/><installationType value='P'/><language value='EN'/><architecture value='x64'/></metadata><installTask type='Command' fileName='x' command='echo'/></package>")]
        public void PackageConfigReader_RefusesInvalidPackages(string xml)
        {
            string file = WriteFile("package.xml", xml);
            // The three cases lack metadata, pair an Msi install with an Msp uninstall, or use
            // Command as the main step; each is refused with null.
            Assert.Null(new PackageConfigReader().Read(file, CreateLauncherAppConfig(false)));
        }
    }
}

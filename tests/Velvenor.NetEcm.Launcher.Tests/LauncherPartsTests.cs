/*
 * Checks the launcher pieces against the real HKLM registry and a temporary log file, so the tests
 * need rights to write there. xUnit builds a new instance for each test, so each test gets its own
 * registry path and log file, and Dispose removes both. RegistryManager is checked for defaults on
 * a first run, a write/read round trip and a rejected bad value. The other tests cover one-pass
 * environment expansion, case-insensitive condition equality, Debugger values under Image File
 * Execution Options, arguments the reader refuses and handler choice by edition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Velvenor.NetEcm.Launcher;
using Velvenor.NetEcm.Launcher.Core;
using Velvenor.NetEcm.Licensing.Common;
using Xunit;

namespace Velvenor.NetEcm.Launcher.Tests
{
    /// <summary>
    /// The parts that the launcher joins before and around a task: restore state, program
    /// blocking, arguments and the open-process handler's edition.
    /// </summary>
    public class LauncherPartsTests : IDisposable
    {
        private const string IFEO = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. This keeps repeated or parallel runs
        /// from sharing a key.
        /// </summary>
        private readonly string pathRegistry = @"SOFTWARE\VelvenorTests\" + Guid.NewGuid().ToString("N");
        private readonly string logFile = Path.GetTempFileName();
        private readonly RegistryHelper registryHelper = new RegistryHelper();
        private readonly MetadataInfo metadata = new MetadataInfo("Acme", "Tool", "1.0", "1", "", InstallationType.Physical, "EN", "x64");

        public void Dispose()
        {
            // Passing false means no exception when the key is missing, so a test that never wrote
            // to the registry still disposes cleanly.
            Registry.LocalMachine.DeleteSubKeyTree(pathRegistry, false);
            File.Delete(logFile);
        }

        private RegistryManager CreateRegistryManager()
        {
            // A new manager is built for every call, so each read comes from the registry and not
            // from state kept in a previous instance.
            return new RegistryManager(registryHelper, metadata, pathRegistry, TaskAction.Install, "20260101-120000", new TaskLogger(logFile));
        }

        [Fact]
        public void RegistryManager_FirstRunKeepsDefaults_ThenRoundTrips_AndRefusesBadData()
        {
            var action = TaskAction.Install;
            var status = TaskStatus.None;
            int exitCode = 0;
            bool localCopy = false;
            // The key does not exist yet, so the read reports success and leaves the ref arguments
            // at their incoming defaults.
            Assert.True(CreateRegistryManager().ReadRegistryValues(ref action, ref status, ref exitCode, ref localCopy));
            Assert.Equal(TaskAction.Install, action);
            Assert.Equal(TaskStatus.None, status);

            // The values are then read back through the ref parameters and checked as raw strings
            // below.
            CreateRegistryManager().WriteRegistryValues(false, true, TaskAction.Uninstall, TaskStatus.PreRunCompleted, 1603);
            Assert.True(CreateRegistryManager().ReadRegistryValues(ref action, ref status, ref exitCode, ref localCopy));
            Assert.Equal(TaskAction.Uninstall, action);
            Assert.Equal(TaskStatus.PreRunCompleted, status);
            Assert.Equal(1603, exitCode);
            Assert.True(localCopy);
            // The subkey is named from the path plus MetadataInfo's string form, so this also
            // checks where the manager writes.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(pathRegistry + @"\" + metadata, true))
            {
                Assert.Equal("False", key.GetValue("Success"));
                Assert.Equal("20260101-120000", key.GetValue("TaskStart"));
                // This is not a TaskStatus name, so the next read has to reject it.
                key.SetValue("LastTaskStatus", "Halfway");
            }

            // The three-argument overload also validates the stored status, returns false and
            // writes the refusal to the log.
            Assert.False(CreateRegistryManager().ReadRegistryValues(ref action, ref status, ref exitCode));
            Assert.Contains("invalid data in registry", File.ReadAllText(logFile));
        }

        [Fact]
        public async System.Threading.Tasks.Task LauncherEnvironment_ValueHoldingItsOwnName_IsExpandedOnce()
        {
            var environment = new LauncherEnvironment();
            // The value refers to its own variable, so expanding it again and again would never
            // end.
            environment.SetEnvironmentVariable(LauncherEnvVarName.ProductName, "%ProductName% 2");

            // Running on a worker thread lets the test notice a hang without blocking forever.
            System.Threading.Tasks.Task<string> expand = System.Threading.Tasks.Task.Run(() => environment.Expand("echo %productname%"));

            // If the 10-second delay finishes first, this assertion fails instead of stalling the
            // test run.
            Assert.Same(expand, await System.Threading.Tasks.Task.WhenAny(expand, System.Threading.Tasks.Task.Delay(10000)));
            // The lowercase name still matches, and the inserted %ProductName% stays as literal
            // text.
            Assert.Equal("echo %ProductName% 2", await expand);
        }

        [Fact]
        public void Condition_ResourcesDifferingInCase_CountOnceInHashSet()
        {
            var conditions = new HashSet<Condition>
            {
                new Condition(ConditionType.Process, "Tool.exe", false),
                new Condition(ConditionType.Process, "tool.EXE", false)
            };

            // The two resources differ only in case, so equality and hashing must ignore case for
            // the set to keep a single entry.
            Assert.Single(conditions);
        }

        [Fact]
        public void ApplicationExecutionHandler_LocksUnlocksAndCleansUp()
        {
            // The debugger path is only stored as a string, and the "t"+GUID names keep real
            // programs' entries untouched.
            string debugApplication = @"C:\Handler\" + Guid.NewGuid().ToString("N") + ".exe";
            string first = "t" + Guid.NewGuid().ToString("N");
            string second = "t" + Guid.NewGuid().ToString("N");
            var handler = new ApplicationExecutionHandler(new ApplicationExecutionHandlerConfig(true, debugApplication), registryHelper);
            // This returns null when either the name.exe key or its Debugger value is absent.
            Func<string, object> debugger = name =>
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(IFEO + @"\" + name + ".exe"))
                {
                    return key == null ? null : key.GetValue("Debugger");
                }
            };
            try
            {
                // One name has ".exe" and one does not, yet both are read from name.exe keys
                // below.
                handler.LockApplicationExecution(new[] { first + ".exe", second });
                Assert.Equal(debugApplication, debugger(first));
                Assert.Equal(debugApplication, debugger(second));

                handler.UnlockApplicationExecution(new[] { first });
                Assert.Null(debugger(first));
                Assert.Equal(debugApplication, debugger(second));

                // Cleanup removes the lock that remains after the partial unlock.
                handler.Cleanup();
                Assert.Null(debugger(second));

                // With the first config flag false, locking writes no Debugger value.
                new ApplicationExecutionHandler(new ApplicationExecutionHandlerConfig(false, debugApplication), registryHelper)
                    .LockApplicationExecution(new[] { first });
                Assert.Null(debugger(first));
            }
            finally
            {
                // This runs even after a failed assertion and ignores keys that are already gone.
                Registry.LocalMachine.DeleteSubKeyTree(IFEO + @"\" + first + ".exe", false);
                Registry.LocalMachine.DeleteSubKeyTree(IFEO + @"\" + second + ".exe", false);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("Install")]
        [InlineData("Install a.xml b.xml")]
        [InlineData("Unknown a.xml")]
        [InlineData("Repair a.xml")]
        public void LauncherArgumentsReader_RefusesWrongArguments(string commandLine)
        {
            // RemoveEmptyEntries turns the empty case into an empty array.
            string[] args = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Null(new LauncherArgumentsReader().Read(args));
        }

        [Fact]
        public void OpenProcessHandlerFactory_PicksHandlerByEdition()
        {
            var config = new OpenProcessHandlerConfig(true, 60, "OpenProcessHandler.exe");
            Assert.IsType<FreeOpenProcessHandler>(OpenProcessHandlerFactory.Create(new KeyData(EditionType.FreeWare), config));
            // The explicit Core qualifier picks the launcher's handler type. Edition value 1 gets
            // it, while FreeWare gets the free variant.
            Assert.IsType<Core.OpenProcessHandler>(OpenProcessHandlerFactory.Create(new KeyData((EditionType)1), config));
        }
    }
}

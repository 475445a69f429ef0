/*
 * Entry point that lets only one launcher run at a time, using a named Global mutex. It wires the
 * core Launcher to its readers and registry helper, runs it with the command-line arguments and
 * exits the process with the returned code. A busy mutex, or access denied on a mutex whose name
 * appears in the message, maps to the another-instance code. Any other exception maps to the
 * unexpected-error code.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net;
using Velvenor.NetEcm.Launcher.Core;

// log4net reads its settings from the exe's configuration file.
[assembly: log4net.Config.XmlConfigurator]

namespace Velvenor.NetEcm.Launcher
{
    public class Program
    {
        #region Constants and Fields

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The Global prefix puts the mutex in the namespace shared across all terminal sessions,
        /// so instances in different sessions also exclude each other.
        /// </summary>
        private static string appGuid = "Global\\55A03485-7258-4105-B8E6-0AEA72172C57";

        #endregion

        #region Methods

        private static void Main(string[] args)
        {
            log.Info("Start application");

            var exitCode = 0;

            try
            {
                using (var mutex = new Mutex(false, appGuid))
                {
                    // A zero timeout tests without waiting, so a running instance makes this
                    // return false immediately.
                    if (mutex.WaitOne(0, false))
                    {
                        ILauncherAppConfigReader launcherAppConfigReader = new LauncherAppConfigReader();

                        IKeyDataReader keyDataReader = new KeyDataReader();

                        ILauncherArgumentsReader launcherArgumentsReader = new LauncherArgumentsReader();

                        IPackageConfigReader packageConfigReader = new PackageConfigReader();

                        IRegistryHelper registryHelper = new RegistryHelper();

                        ILauncher launcher = new Core.Launcher(
                            launcherAppConfigReader,
                            keyDataReader,
                            launcherArgumentsReader,
                            packageConfigReader,
                            registryHelper);

                        exitCode = launcher.Exec(args);
                        // Released before the mutex is disposed, so the next launcher does not find
                        // it abandoned.
                        mutex.ReleaseMutex();
                    }
                    else
                    {
                        exitCode = ExitCode.ERROR_ANOTHER_INSTANCE_ALREADY_RUNNING;
                        log.Error("Another instance already running");
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Opening a mutex that was created under another account can be denied. A message
                // naming this mutex is treated as another instance holding it.
                if (ex.Message.Contains(appGuid))
                {
                    exitCode = ExitCode.ERROR_ANOTHER_INSTANCE_ALREADY_RUNNING;
                    log.Error("Another instance already running", ex);
                }
                else
                {
                    exitCode = ExitCode.UNEXPECTED_ERROR;
                    log.Error("Unexpected error", ex);
                }
            }
            catch (Exception ex)
            {
                exitCode = ExitCode.UNEXPECTED_ERROR;
                log.Error("Unexpected error", ex);
            }

            log.Info(string.Format("Close application by exitCode '{0}'", exitCode));
            // Environment.Exit makes exitCode the process exit code, which is how callers learn
            // the result.
            Environment.Exit(exitCode);
        }

        #endregion
    }
}

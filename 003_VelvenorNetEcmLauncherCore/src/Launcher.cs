/*
 * Runs one launcher call as a fixed chain of reads: arguments, settings, log directory, licence
 * key data, then package config. Each read that yields null or fails a check returns its own exit
 * code, so later steps never see a missing value. Only after all of them pass does it build the
 * execution handler and get an open-process handler from the key data. TaskFactory then creates
 * and runs the task for the chosen action. An exception from that stage becomes a generic error
 * code, and the finally block clears execution locks however the task ended.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using Velvenor.NetEcm.Licensing.Common;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Joins the launcher's parts: reads the arguments, the settings, the licence key and the
    /// package config, then runs the task and returns its exit code.
    /// </summary>
    public class Launcher : ILauncher
    {
        #region Constants and Fields

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ILauncherAppConfigReader launcherAppConfigReader;
        private IKeyDataReader keyDataReader;
        private ILauncherArgumentsReader launcherArgumentsReader;
        private IPackageConfigReader packageConfigReader;
        private IRegistryHelper registryHelper;

        #endregion

        #region Constructors

        public Launcher(ILauncherAppConfigReader launcherAppConfigReader, IKeyDataReader keyDataReader,
            ILauncherArgumentsReader launcherArgumentsReader, IPackageConfigReader packageConfigReader,
            IRegistryHelper registryHelper)
        {
            this.launcherAppConfigReader = launcherAppConfigReader;
            this.keyDataReader = keyDataReader;
            this.launcherArgumentsReader = launcherArgumentsReader;
            this.packageConfigReader = packageConfigReader;
            this.registryHelper = registryHelper;
        }

        #endregion

        #region ILauncher

        public int Exec(string[] args)
        {
            // The arguments come first, so a bad command line gives ERROR_READING_ARGUMENTS even
            // when the settings are unreadable too.
            LauncherArguments launcherArguments = launcherArgumentsReader.Read(args);
            if (launcherArguments == null)
            {
                log.Error("Read launcher arguments failed");
                return ExitCode.ERROR_READING_ARGUMENTS;
            }

            LauncherAppConfig launcherAppConfig = launcherAppConfigReader.Read();
            if (launcherAppConfig == null)
            {
                log.Error("Read launcher app config failed");
                return ExitCode.ERROR_READING_APPLICATION_CONFIG;
            }

            // The log directory is checked before the licence key and the package are read, so it
            // must exist even for runs that fail later.
            if (!Directory.Exists(launcherAppConfig.PathLog))
            {
                log.ErrorFormat("Log directory '{0}' does not exist", launcherAppConfig.PathLog);
                return ExitCode.ERROR_LOG_DIRECTORY_NOT_EXISTS;
            }

            // The key string comes from the settings, not the command line. Its parsed data is
            // handed to OpenProcessHandlerFactory below.
            KeyData keyData = keyDataReader.Read(launcherAppConfig.LicenseKey);
            if (keyData == null)
            {
                log.Error("Read license key failed");
                return ExitCode.ERROR_READING_LICENSE_KEY;
            }

            // The settings are passed along with the file, so the package is read in the context
            // of this machine's launcher settings.
            PackageConfig packageConfig = packageConfigReader.Read(launcherArguments.PackageConfigFile, launcherAppConfig);
            if (packageConfig == null)
            {
                log.ErrorFormat("Read package config '{0}' failed", launcherArguments.PackageConfigFile);
                return ExitCode.ERROR_READING_PACKAGE_CONFIG;
            }

            // The handler is built before the try so that the finally block can reach it. Its
            // constructor throws on a null config or helper, and that exception is not caught by
            // this method.
            IApplicationExecutionHandler applicationExecutionHandler = new ApplicationExecutionHandler(
                launcherAppConfig.ApplicationExecutionHandlerConfig, registryHelper);
            try
            {
                IOpenProcessHandler openProcessHandler = OpenProcessHandlerFactory.Create(keyData, launcherAppConfig.OpenProcessHandlerConfig);
                AbstractTask task = TaskFactory.CreateTask(launcherArguments.TaskAction, launcherArguments.PackageDirectory,
                    launcherAppConfig, packageConfig, registryHelper, applicationExecutionHandler, openProcessHandler);
                // The task's own exit code is returned unchanged, including non-zero codes from a
                // step.
                return task.Exec();
            }
            catch (Exception ex)
            {
                log.Error("Unexpected error while processing task", ex);
                return ExitCode.UNEXPECTED_ERROR_WHILE_PROCESSING_TASK;
            }
            finally
            {
                // Runs both after a returned exit code and after an exception, removing every
                // Debugger value equal to DebugApplication that the task left behind.
                applicationExecutionHandler.Cleanup();
            }
        }

        #endregion
    }
}

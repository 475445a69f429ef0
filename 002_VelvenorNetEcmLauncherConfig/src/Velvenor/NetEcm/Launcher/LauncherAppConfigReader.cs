/*
 * Loads the launcherSettings section from the running executable's config file and converts its
 * element tree into a LauncherAppConfig for the launcher core. ReadConfigSection opens the file
 * and checks the section type. Read then builds one config per process kind, then the two handler
 * configs, and assembles them all in a fixed argument order. Any exception along the way is logged
 * and becomes a null result, including a missing required element or a path that fails its
 * pattern, so callers must check for null.
 */
using System;
using System.Configuration;
using System.Linq;
using log4net;
using Velvenor.NetEcm.Launcher.Config;
using Velvenor.NetEcm.Launcher.Core;

namespace Velvenor.NetEcm.Launcher
{
    public class LauncherAppConfigReader : ILauncherAppConfigReader
    {
        #region Constants and Fields

        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Methods

        private static LauncherConfigurationSection ReadConfigSection()
        {
            // ConfigurationUserLevel.None reads the executable-level config file, not any per-user
            // file.
            System.Configuration.Configuration exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // The as cast yields null both when the section is missing and when it is declared
            // with a different handler type; both cases raise the exception below.
            var configSection = exeConfig.GetSection("launcherSettings") as LauncherConfigurationSection;

            if (configSection == null)
            {
                throw new Exception("read section 'launcherSettings' failed");
            }

            return configSection;
        }

        #endregion

        #region Interface Implementations

        #region ILauncherAppConfigReader

        /// <summary>
        /// Failures are logged and reported as a null return rather than passed on as exceptions.
        /// </summary>
        public LauncherAppConfig Read()
        {
            try
            {
                LauncherConfigurationSection configSection = ReadConfigSection();

                ScriptProcessConfigElement scriptProcessElement = configSection.ProcessSettings.ScriptProcess;
                // Exit codes come before the hidden flag here, the reverse of the order used by
                // the other process configs below. Select returns a deferred sequence that reads
                // the configuration collection when it is enumerated.
                var scriptProcessConfig = new ScriptProcessConfig(
                    scriptProcessElement.SuccessExitCodes.Cast<ExitCodeConfigElement>().Select(x => x.Value),
                    scriptProcessElement.RunInHiddenMode.Value);

                VbsProcessConfigElement vbsProcessElement = configSection.ProcessSettings.VbsProcess;
                // Vbs, PowerShell, cmd and msi share one shape: the file name and hidden flag from
                // the program child, then the exit codes.
                var vbsProcessConfig = new VbsProcessConfig(
                    vbsProcessElement.Program.FileName,
                    vbsProcessElement.Program.RunInHiddenMode,
                    vbsProcessElement.SuccessExitCodes.Cast<ExitCodeConfigElement>().Select(x => x.Value));

                PowerShellProcessConfigElement powerShellProcessElement = configSection.ProcessSettings.PowerShellProcess;
                var powerShellProcessConfig = new PowerShellProcessConfig(
                    powerShellProcessElement.Program.FileName,
                    powerShellProcessElement.Program.RunInHiddenMode,
                    powerShellProcessElement.SuccessExitCodes.Cast<ExitCodeConfigElement>().Select(x => x.Value));

                CmdProcessConfigElement cmdProcessElement = configSection.ProcessSettings.CmdProcess;
                var cmdProcessConfig = new CmdProcessConfig(
                    cmdProcessElement.Program.FileName,
                    cmdProcessElement.Program.RunInHiddenMode,
                    cmdProcessElement.SuccessExitCodes.Cast<ExitCodeConfigElement>().Select(x => x.Value));

                MsiProcessConfigElement msiProcessElement = configSection.ProcessSettings.MsiProcess;
                var msiProcessConfig = new MsiProcessConfig(
                    msiProcessElement.Program.FileName,
                    msiProcessElement.Program.RunInHiddenMode,
                    msiProcessElement.SuccessExitCodes.Cast<ExitCodeConfigElement>().Select(x => x.Value));

                // The optional handler elements still yield element instances when absent, so
                // these reads see default values rather than null.
                var applicationExecutionHandlerConfig = new ApplicationExecutionHandlerConfig(
                    configSection.ApplicationExecutionHandler.Enabled,
                    configSection.ApplicationExecutionHandler.DebugApplication);

                var openProcessHandlerConfig = new OpenProcessHandlerConfig(
                    configSection.OpenProcessHandler.Enabled,
                    configSection.OpenProcessHandler.Timeout,
                    configSection.OpenProcessHandler.ProcessManagementApplication);

                // The arguments are positional, and the first four are all strings. Swapping two
                // of them, such as the log and local copy paths, would still compile but mix up
                // the settings.
                var launcherAppConfig = new LauncherAppConfig(
                    configSection.LicenseKey.Value,
                    configSection.PathRegistry.Value,
                    configSection.PathLog.Value,
                    configSection.PathLocalCopy.Value,
                    configSection.PerformHWInv.Value,
                    applicationExecutionHandlerConfig,
                    openProcessHandlerConfig,
                    scriptProcessConfig,
                    vbsProcessConfig,
                    powerShellProcessConfig,
                    cmdProcessConfig,
                    msiProcessConfig);

                return launcherAppConfig;
            }
            catch (Exception ex)
            {
                // The exception and its stack trace go to the log; the caller sees only null.
                log.Error("Read launcher app config failed", ex);
                return null;
            }
        }

        #endregion

        #endregion
    }
}

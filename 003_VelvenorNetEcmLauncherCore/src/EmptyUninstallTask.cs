/*
 * Stands in as the uninstall task when none is configured: Exec does no work, notes that in both
 * the log4net log and the task log, and returns SUCCESS.
 */
using System.Reflection;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// An empty task that is usesd when there is no uninstall task config found in the package configuration.
    /// </summary>
    public class EmptyUninstallTask : AbstractTask
    {
        /// <summary>
        /// One shared log4net logger for the class, named after its type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region InstallTask
        public EmptyUninstallTask(TaskAction taskAction, string packageDirectory,
            LauncherAppConfig launcherAppConfig, MetadataInfo metadataInfo, IRegistryHelper registryHelper,
            IApplicationExecutionHandler applicationExecutionHandler, IOpenProcessHandler openProcessHandler)
            : base(taskAction, packageDirectory, launcherAppConfig, metadataInfo, registryHelper,
                applicationExecutionHandler, openProcessHandler)
        {
        }

        public override int Exec()
        {
            // SUCCESS (0), so a missing uninstall config ends without error.
            int exitCode = ExitCode.SUCCESS;
            log.InfoFormat("No uninstallTask config found, close by exitCode '{0}'", exitCode);
            taskLogger.Info("no uninstallTask config found", string.Format("exitCode='{0}'", exitCode));
            return exitCode;
        }
        #endregion
    }
}

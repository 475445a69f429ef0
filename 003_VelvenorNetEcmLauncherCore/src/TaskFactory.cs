/*
 * Picks the task class for a TaskAction. Install gives InstallTask. Uninstall gives UninstallTask
 * when the package defines uninstall steps, otherwise EmptyUninstallTask. All three get the same
 * directory, configuration, metadata and handler services and differ only in the task info. Any
 * other action, Unknown included, throws ArgumentException.
 */
using System;

namespace Velvenor.NetEcm.Launcher.Core
{
    public static class TaskFactory
    {
        /// <summary>
        /// packageConfig must not be null; PackageConfig's constructor already guarantees that its
        /// MetadataInfo and InstallTaskInfo are non-null.
        /// </summary>
        public static AbstractTask CreateTask(TaskAction taskAction, string packageDirectory, LauncherAppConfig launcherAppConfig, PackageConfig packageConfig, IRegistryHelper registryHelper, IApplicationExecutionHandler applicationExecutionHandler, IOpenProcessHandler openProcessHandler)
        {
            switch (taskAction)
            {
                case TaskAction.Install:
                    return new InstallTask(taskAction, packageDirectory, launcherAppConfig, packageConfig.MetadataInfo, packageConfig.InstallTaskInfo, registryHelper, applicationExecutionHandler, openProcessHandler);
                case TaskAction.Uninstall:
                    if (packageConfig.UninstallTaskInfo != null)
                    {
                        return new UninstallTask(taskAction, packageDirectory, launcherAppConfig, packageConfig.MetadataInfo, packageConfig.UninstallTaskInfo, registryHelper, applicationExecutionHandler, openProcessHandler);
                    }
                    return new EmptyUninstallTask(taskAction, packageDirectory, launcherAppConfig, packageConfig.MetadataInfo, registryHelper, applicationExecutionHandler, openProcessHandler);
                default:
                    throw new ArgumentException(string.Format("unknown taskAction '{0}'", taskAction));
            }
        }
    }
}

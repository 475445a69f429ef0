/*
 * Keys for the launcher environment variables, covering directories, task state and each
 * MetadataInfo field. UninstallTask sets WorkDir before it runs any process.
 */
using System;

namespace Velvenor.NetEcm.Launcher.Core
{
    public enum LauncherEnvVarName
    {
        LogDir,
        LocalCopyDir,
        PackageDir,
        WorkDir,
        TaskAction,
        TaskStart,
        Manufacturer,
        ProductName,
        Version,
        PackageVersion,
        ConfigurationName,
        InstallationType,
        Language,
        Architecture,
        ProductKey,
        LogFileNameCustom
    }
}

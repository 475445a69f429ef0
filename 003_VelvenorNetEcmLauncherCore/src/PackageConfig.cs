/*
 * Bundles a package's metadata with its install task and an optional uninstall task. MetadataInfo
 * and InstallTaskInfo are required. A null UninstallTaskInfo is allowed and makes TaskFactory
 * choose EmptyUninstallTask.
 */
using System;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class PackageConfig
    {
        public MetadataInfo MetadataInfo
        {
            get;
            // The internal setters let code in this assembly replace the parts after construction,
            // without the constructor's null checks.
            internal set;
        }

        public InstallTaskInfo InstallTaskInfo
        {
            get;
            internal set;
        }

        public UninstallTaskInfo UninstallTaskInfo
        {
            get;
            internal set;
        }

        public PackageConfig(MetadataInfo metadataInfo, InstallTaskInfo installTaskInfo, UninstallTaskInfo uninstallTaskInfo)
        {
            if (metadataInfo == null)
            {
                throw new ArgumentNullException("metadataInfo");
            }
            if (installTaskInfo == null)
            {
                throw new ArgumentNullException("installTaskInfo");
            }
            MetadataInfo = metadataInfo;
            InstallTaskInfo = installTaskInfo;
            UninstallTaskInfo = uninstallTaskInfo;
        }
    }
}

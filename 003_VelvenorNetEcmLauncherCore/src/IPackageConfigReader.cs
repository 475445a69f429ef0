/*
 * Contract that reads a PackageConfig from a path, given the launcher configuration.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public interface IPackageConfigReader
    {
        PackageConfig Read(string path, LauncherAppConfig launcherAppConfig);
    }
}

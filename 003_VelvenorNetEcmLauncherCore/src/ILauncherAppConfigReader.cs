/*
 * Contract that produces the LauncherAppConfig used by the process and task factories.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public interface ILauncherAppConfigReader
    {
        LauncherAppConfig Read();
    }
}

/*
 * Contract that turns a raw argument array into LauncherArguments.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public interface ILauncherArgumentsReader
    {
        LauncherArguments Read(string[] args);
    }
}

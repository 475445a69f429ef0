/*
 * The task kinds; Unknown is the zero default used before registry state is read.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum TaskAction
    {
        Unknown,
        Install,
        Uninstall
    }
}

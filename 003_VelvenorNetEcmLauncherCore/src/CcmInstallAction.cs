/*
 * Lists the install actions; Unknown is the zero default value.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum CcmInstallAction
    {
        Unknown,
        Install,
        Uninstall
    }
}

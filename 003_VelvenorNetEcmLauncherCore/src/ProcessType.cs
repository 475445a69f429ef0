/*
 * Kinds of process ProcessFactory can build; Msi yields an install or an uninstall class.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum ProcessType
    {
        Msi,
        Msp,
        Script,
        Command,
        PowerShell,
        Vbs
    }
}

/*
 * MSI user interface switches; None adds no switch.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum UserInterfaceLevel
    {
        None,
        QN,
        QR
    }
}

/*
 * Severity written into each TaskLogger line: Info, Warn or Error.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }
}

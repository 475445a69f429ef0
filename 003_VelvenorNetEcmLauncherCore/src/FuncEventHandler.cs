/*
 * Delegate that evaluates a named launcher function with string arguments and returns a string.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public delegate string FuncEventHandler(LauncherEnvFuncName funcName, string args);
}

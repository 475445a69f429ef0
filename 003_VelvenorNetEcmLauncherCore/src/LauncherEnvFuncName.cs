/*
 * Names the functions a FuncEventHandler can be asked to evaluate.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum LauncherEnvFuncName
    {
        GetLogFileName,
        CreateGUID
    }
}

/*
 * Contract for the launcher's named variables and string expansion; the process classes pass paths
 * and argument strings through Expand and read WorkDir through the indexer.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public interface ILauncherEnvironment
    {
        event FuncEventHandler OnFunc;
        void SetEnvironmentVariable(LauncherEnvVarName name, string value);
        string this[LauncherEnvVarName name] { get; }
        string GetEnvironmentVariable(LauncherEnvVarName name);
        string GetEnvironmentVariable(string name);
        string Expand(string value);
    }
}

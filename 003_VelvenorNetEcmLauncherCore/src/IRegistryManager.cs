/*
 * Contract for saving and restoring a task's progress in the registry: last action, status, exit
 * code and local-copy flag. UninstallTask reads this state first, treats a false return as a read
 * failure, and writes the state back once at the end.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public interface IRegistryManager
    {
        void WriteRegistryValues(bool success, bool hasLocalCopy, TaskAction lastTaskAction, TaskStatus taskStatus, int exitCode);
        bool ReadRegistryValues(ref TaskAction lastTaskAction, ref TaskStatus lastTaskStatus, ref int lastExitCode, ref bool createLocalCopy);
        bool ReadRegistryValues(ref TaskAction lastTaskAction, ref TaskStatus lastTaskStatus, ref int lastExitCode);
    }
}

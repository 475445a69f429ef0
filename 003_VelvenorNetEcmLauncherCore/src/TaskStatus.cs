/*
 * Progress stages in order; UninstallTask compares them with >= to skip finished steps.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum TaskStatus
    {
        None,
        PreRunCompleted,
        RunCompleted,
        PostRunCompleted
    }
}

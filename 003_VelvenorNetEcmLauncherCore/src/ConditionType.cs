/*
 * Names the kinds of condition that can be checked; only Process exists.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum ConditionType
    {
        Process
    }
}

/*
 * Contract for a launcher that takes an argument array and returns an int result.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public interface ILauncher
    {
        int Exec(string[] args);
    }
}

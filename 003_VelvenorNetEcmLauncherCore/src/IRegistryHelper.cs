/*
 * Contract for creating or opening registry subkeys by path string.
 */
using Microsoft.Win32;

namespace Velvenor.NetEcm.Launcher.Core
{
    public interface IRegistryHelper
    {
        RegistryKey CreateSubKey(string path);
        RegistryKey OpenSubKey(string path);
    }
}

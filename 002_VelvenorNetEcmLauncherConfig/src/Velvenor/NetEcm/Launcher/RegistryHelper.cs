using Microsoft.Win32;
using Velvenor.NetEcm.Launcher.Core;

namespace Velvenor.NetEcm.Launcher
{
    /// <summary>
    /// Creates and opens subkeys of HKEY_LOCAL_MACHINE for writing.
    /// </summary>
    public class RegistryHelper : IRegistryHelper
    {
        #region IRegistryHelper

        public RegistryKey CreateSubKey(string path)
        {
            return Registry.LocalMachine.CreateSubKey(path);
        }

        /// <summary>
        /// Returns null when the subkey does not exist.
        /// </summary>
        public RegistryKey OpenSubKey(string path)
        {
            return Registry.LocalMachine.OpenSubKey(path, true);
        }

        #endregion
    }
}

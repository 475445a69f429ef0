using System;
using System.Reflection;
using log4net;
using Velvenor.NetEcm.Launcher.Core;
using Velvenor.NetEcm.Licensing.Common;

namespace Velvenor.NetEcm.Launcher
{
    /// <summary>
    /// Asks the licensing library for the data of a licence key.
    /// </summary>
    public class KeyDataReader : IKeyDataReader
    {
        #region Constants and Fields

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region IKeyDataReader

        /// <summary>
        /// Returns null when the licensing library refuses the key.
        /// </summary>
        public KeyData Read(string key)
        {
            try
            {
                return KeyData.Parse(key);
            }
            catch (Exception ex)
            {
                log.Error("Read key data of the license key failed", ex);
                return null;
            }
        }

        #endregion
    }
}

/*
 * Holds the required license key string, which the reader copies unchanged into LauncherAppConfig.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class LicenseKeyConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("value", IsRequired = true)]
        public string Value
        {
            get { return (string)this["value"]; }
        }
    }
}

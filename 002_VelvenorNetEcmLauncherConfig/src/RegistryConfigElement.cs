/*
 * Holds the required registry path string, which the reader passes into LauncherAppConfig as
 * PathRegistry.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class RegistryConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("value", IsRequired = true)]
        public string Value
        {
            get { return (string)this["value"]; }
        }
    }
}

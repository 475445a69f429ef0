/*
 * Wraps a required boolean value, which the reader copies into LauncherAppConfig right after the
 * path settings.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class PerformHWInvConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("value", IsRequired = true)]
        public bool Value
        {
            get { return (bool)this["value"]; }
        }
    }
}

/*
 * Maps an optional config element onto read-only properties: an enabled flag that is false when
 * the attribute is absent, and a required debug application string.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class ApplicationExecutionHandler : ConfigurationElement
    {
        [ConfigurationProperty("enabled", DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool) this["enabled"]; }
        }

        [ConfigurationProperty("debugApplication", IsRequired = true)]
        public string DebugApplication
        {
            get { return (string) this["debugApplication"]; }
        }
    }
}

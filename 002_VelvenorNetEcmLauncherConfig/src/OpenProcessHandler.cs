/*
 * Optional settings element holding an enabled flag that defaults to false, a required integer
 * timeout and a required process management application string. The reader passes all three into
 * OpenProcessHandlerConfig.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class OpenProcessHandler : ConfigurationElement
    {
        [ConfigurationProperty("enabled", DefaultValue = false)]
        public bool Enabled
        {
            get { return (bool) this["enabled"]; }
        }

        [ConfigurationProperty("timeout", IsRequired = true)]
        public int Timeout
        {
            get { return (int) this["timeout"]; }
        }

        [ConfigurationProperty("processManagmentApplication", IsRequired = true)]
        public string ProcessManagementApplication
        {
            get { return (string) this["processManagmentApplication"]; }
        }
    }
}

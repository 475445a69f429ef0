/*
 * Wraps one required integer exit code. The success exit code collection creates one per exitCode
 * entry.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class ExitCodeConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("value", IsRequired = true)]
        public int Value
        {
            get { return (int) this["value"]; }
        }
    }
}

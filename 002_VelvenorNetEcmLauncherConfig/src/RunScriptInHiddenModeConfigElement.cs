/*
 * Wraps a boolean that is read as the script process's hidden-mode flag, with true declared as its
 * default.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class RunScriptInHiddenModeConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("value", DefaultValue = true, IsRequired = true)]
        public bool Value
        {
            get { return (bool) this["value"]; }
        }
    }
}

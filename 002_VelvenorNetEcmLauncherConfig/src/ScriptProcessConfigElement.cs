/*
 * Configures script runs without naming a program. It holds a required hidden-mode child element
 * and a required success exit code list, which the reader passes to ScriptProcessConfig.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class ScriptProcessConfigElement : ConfigurationElement
    {
        /// <summary>
        /// The flag is a nested element, so callers read it through RunInHiddenMode.Value.
        /// </summary>
        [ConfigurationProperty("runInHiddenMode", IsRequired = true)]
        public RunScriptInHiddenModeConfigElement RunInHiddenMode
        {
            get { return (RunScriptInHiddenModeConfigElement) this["runInHiddenMode"]; }
        }

        [ConfigurationProperty("successExitCodes", IsDefaultCollection = false, IsRequired = true)]
        public SuccessExitCodesConfigElementCollection SuccessExitCodes
        {
            get { return (SuccessExitCodesConfigElementCollection) this["successExitCodes"]; }
        }
    }
}

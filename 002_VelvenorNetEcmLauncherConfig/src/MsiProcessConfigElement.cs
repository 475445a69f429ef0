/*
 * Binds the msi process element, which has a required program child and a required success exit
 * code list. The reader turns both into an MsiProcessConfig.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class MsiProcessConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("program", IsRequired = true)]
        public FileNameConfigElement Program
        {
            get { return (FileNameConfigElement) this["program"]; }
        }

        /// <summary>
        /// The exit codes sit under their own successExitCodes child element, not directly among
        /// this element's children.
        /// </summary>
        [ConfigurationProperty("successExitCodes", IsDefaultCollection = false, IsRequired = true)]
        public SuccessExitCodesConfigElementCollection SuccessExitCodes
        {
            get { return (SuccessExitCodesConfigElementCollection)this["successExitCodes"]; }
        }
    }
}

/*
 * Root of the launcherSettings section, which LauncherAppConfigReader fetches and flattens into a
 * LauncherAppConfig. Each property maps one child element, and required ones that are missing make
 * the configuration system raise an error while the section loads. The reader catches that error,
 * logs it and returns null.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class LauncherConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("licenseKey", IsRequired = true)]
        public LicenseKeyConfigElement LicenseKey
        {
            get { return (LicenseKeyConfigElement) this["licenseKey"]; }
        }

        [ConfigurationProperty("pathRegistry", IsRequired = true)]
        public RegistryConfigElement PathRegistry
        {
            get { return (RegistryConfigElement)this["pathRegistry"]; }
        }

        /// <summary>
        /// PathLog and PathLocalCopy share DirectoryConfigElement, so both values pass the same
        /// path pattern check.
        /// </summary>
        [ConfigurationProperty("pathLog", IsRequired = true)]
        public DirectoryConfigElement PathLog
        {
            get { return (DirectoryConfigElement) this["pathLog"]; }
        }

        [ConfigurationProperty("pathLocalCopy", IsRequired = true)]
        public DirectoryConfigElement PathLocalCopy
        {
            get { return (DirectoryConfigElement)this["pathLocalCopy"]; }
        }

        [ConfigurationProperty("performHWInv", IsRequired = true)]
        public PerformHWInvConfigElement PerformHWInv
        {
            get { return (PerformHWInvConfigElement)this["performHWInv"]; }
        }

        /// <summary>
        /// Optional: when the element is absent, the property still returns an element instance
        /// whose Enabled is false. The reader relies on this to use it without a null check.
        /// </summary>
        [ConfigurationProperty("applicationExecutionHandler", IsRequired = false)]
        public ApplicationExecutionHandler ApplicationExecutionHandler
        {
            get { return (ApplicationExecutionHandler) this["applicationExecutionHandler"]; }
        }

        /// <summary>
        /// Optional in the same way as applicationExecutionHandler, so the reader also reads it
        /// without a null check.
        /// </summary>
        [ConfigurationProperty("openProcessHandler", IsRequired = false)]
        public OpenProcessHandler OpenProcessHandler
        {
            get { return (OpenProcessHandler) this["openProcessHandler"]; }
        }

        [ConfigurationProperty("processSettings", IsRequired = true)]
        public ProcessSettingsConfigElement ProcessSettings
        {
            get { return (ProcessSettingsConfigElement) this["processSettings"]; }
        }
    }
}

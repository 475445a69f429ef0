/*
 * Groups five required per-kind process elements: msi, script, cmd, PowerShell and vbs. The reader
 * turns each one into its own config object. Four of them share the shape of a program child plus
 * exit codes.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class ProcessSettingsConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("msiProcess", IsRequired = true)]
        public MsiProcessConfigElement MsiProcess
        {
            get { return (MsiProcessConfigElement) this["msiProcess"]; }
        }

        /// <summary>
        /// Unlike its siblings, this element has no program child, so ScriptProcessConfig receives
        /// only exit codes and a hidden-mode flag.
        /// </summary>
        [ConfigurationProperty("scriptProcess", IsRequired = true)]
        public ScriptProcessConfigElement ScriptProcess
        {
            get { return (ScriptProcessConfigElement) this["scriptProcess"]; }
        }

        [ConfigurationProperty("cmdProcess", IsRequired = true)]
        public CmdProcessConfigElement CmdProcess
        {
            get { return (CmdProcessConfigElement)this["cmdProcess"]; }
        }

        [ConfigurationProperty("powerShellProcess", IsRequired = true)]
        public PowerShellProcessConfigElement PowerShellProcess
        {
            get { return (PowerShellProcessConfigElement) this["powerShellProcess"]; }
        }

        [ConfigurationProperty("vbsProcess", IsRequired = true)]
        public VbsProcessConfigElement VbsProcess
        {
            get { return (VbsProcessConfigElement) this["vbsProcess"]; }
        }
    }
}

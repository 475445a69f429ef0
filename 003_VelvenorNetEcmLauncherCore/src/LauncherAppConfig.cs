using System;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Represents the launcher application configuration.
    /// </summary>
    public class LauncherAppConfig
    {
        #region Properties
        /// <summary>
        /// Gets the license key.
        /// </summary>
        public string LicenseKey { get; private set; }

        /// <summary>
        /// Gets the path to store application data in windows registry.
        /// </summary>
        public string PathRegistry { get; private set; }

        /// <summary>
        /// Gets the path to the log files.
        /// </summary>
        public string PathLog { get; private set; }

        /// <summary>
        /// Gets the path to the local copy of the package files.
        /// </summary>
        public string PathLocalCopy { get; private set; }

        /// <summary>
        /// Gets a boolean value indicating whether to perform an HW-inventory or not.
        /// </summary>
        public bool PerformHWInv { get; private set; }

        /// <summary>
        /// Gets the configuration for the application execution handler.
        /// </summary>
        public ApplicationExecutionHandlerConfig ApplicationExecutionHandlerConfig { get; private set; }

        /// <summary>
        /// Gets the configuration for the open process handler.
        /// </summary>
        public OpenProcessHandlerConfig OpenProcessHandlerConfig { get; private set; }

        /// <summary>
        /// Gets the script process configuration.
        /// </summary>
        public ScriptProcessConfig ScriptProcessConfig { get; private set; }

        /// <summary>
        /// Gets the VBS process configuration.
        /// </summary>
        public VbsProcessConfig VbsProcessConfig { get; private set; }

        /// <summary>
        /// Gets the PowerShell process configuration.
        /// </summary>
        public PowerShellProcessConfig PowerShellProcessConfig { get; private set; }

        /// <summary>
        /// Gets the command process configuration.
        /// </summary>
        public CmdProcessConfig CmdProcessConfig { get; private set; }

        /// <summary>
        /// Gets the msi process configuration.
        /// </summary>
        public MsiProcessConfig MsiProcessConfig { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Every path and the license key must be non-empty and every process and handler config
        /// non-null, so later code uses them without checks. PathLog and PathLocalCopy feed the log
        /// and working directory names.
        /// </summary>
        public LauncherAppConfig(string licenseKey, string pathRegistry, string pathLog, string pathLocalCopy, bool performHWInv,
            ApplicationExecutionHandlerConfig applicationExecutionHandlerConfig, OpenProcessHandlerConfig openProcessHandlerConfig,
            ScriptProcessConfig scriptProcessConfig, VbsProcessConfig vbsProcessConfig,
            PowerShellProcessConfig powerShellProcessConfig, CmdProcessConfig cmdProcessConfig,
            MsiProcessConfig msiProcessConfig)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new ArgumentException("licenseKey is null or empty");
            }
            if (string.IsNullOrEmpty(pathRegistry))
            {
                throw new ArgumentException("pathRegistry is null or empty");
            }
            if (string.IsNullOrEmpty(pathLog))
            {
                throw new ArgumentException("pathLog is null or empty");
            }
            if (string.IsNullOrEmpty(pathLocalCopy))
            {
                throw new ArgumentException("pathLocalCopy is null or empty");
            }
            if (applicationExecutionHandlerConfig == null)
            {
                throw new ArgumentNullException("applicationExecutionHandlerConfig");
            }
            if (openProcessHandlerConfig == null)
            {
                throw new ArgumentNullException("openProcessHandlerConfig");
            }
            if (scriptProcessConfig == null)
            {
                throw new ArgumentNullException("scriptProcessConfig");
            }
            if (vbsProcessConfig == null)
            {
                throw new ArgumentNullException("vbsProcessConfig");
            }
            if (powerShellProcessConfig == null)
            {
                throw new ArgumentNullException("powerShellProcessConfig");
            }
            if (cmdProcessConfig == null)
            {
                throw new ArgumentNullException("cmdProcessConfig");
            }
            if (msiProcessConfig == null)
            {
                throw new ArgumentNullException("msiProcessConfig");
            }

            this.LicenseKey = licenseKey;
            this.PathRegistry = pathRegistry;
            this.PathLog = pathLog;
            this.PathLocalCopy = pathLocalCopy;
            this.PerformHWInv = performHWInv;
            this.ApplicationExecutionHandlerConfig = applicationExecutionHandlerConfig;
            this.OpenProcessHandlerConfig = openProcessHandlerConfig;
            this.ScriptProcessConfig = scriptProcessConfig;
            this.VbsProcessConfig = vbsProcessConfig;
            this.PowerShellProcessConfig = powerShellProcessConfig;
            this.CmdProcessConfig = cmdProcessConfig;
            this.MsiProcessConfig = msiProcessConfig;
        }
        #endregion
    }
}

namespace OpenProcessHandler.Models
{
    /// <summary>
    /// Enumeration class for CCM Actions.
    /// </summary>
    internal enum CcmInstallAction
    {
        /// <summary>
        /// C# Windows Service will start Nothing.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// C# Windows Service will start installation.
        /// </summary>
        Install,

        /// <summary>
        /// C# Windows Service will start uninstallation.
        /// </summary>
        Uninstall
    }
}

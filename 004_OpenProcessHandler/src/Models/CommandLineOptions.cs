using CommandLine;

namespace OpenProcessHandler.Models
{
    /// <summary>
    /// Class about variables contains all valid command line options used by the mandatory requiremnt of OpenProcessHandler.
    /// </summary>
    internal class CommandLineOptions
    {
        /// <summary>
        /// Gets or sets the process names of the forbidden processes to close.
        /// </summary>
        [OptionArray('f', Required = true)]
        public string[] ForbiddenProcessNames { get; set; }

        /// <summary>
        /// Gets or sets the manufacturer name of the application for pattern with <see cref="ProductName"/> and <see cref="ProductVersion"/>.
        /// </summary>
        [Option('m', Required = true)]
        public string ManufacturerName { get; set; }

        /// <summary>
        /// Gets or sets the product name of the application for pattern with <see cref="ManufacturerName"/> and <see cref="ProductVersion"/>.
        /// </summary>
        [Option('p', Required = true)]
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the product version of the application for pattern with <see cref="ManufacturerName"/> and <see cref="ProductName"/>.
        /// </summary>
        [Option('v', Required = true)]
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the package revision of the application for displaying purposes.
        /// </summary>
        [Option('r', Required = true)]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Gets or sets the application ID list used by CCM applications to detect deployment types, which are required by applications.
        /// </summary>
        [OptionArray('j', Required = false)]
        public string[] ApplicationEnforceData { get; set; }

        /// <summary>
        /// Gets or sets the deployment type ID list used by CCM applications to detect deployment types.
        /// </summary>
        [OptionArray('k', Required = false)]
        public string[] DeploymentTypeEnforceData { get; set; }

        /// <summary>
        /// Gets or sets the timeout in seconds.
        /// </summary>
        [Option('t', Required = true)]
        public int Timeout { get; set; }
    }
}

/*
 * Holds the identity of a package: manufacturer, product, versions, configuration, installation
 * type, language and architecture. The values are checked once in the constructor and are set only
 * there. ToString joins them with underscores into a single key. UninstallTask passes the object
 * to IOpenProcessHandler when a process condition fails.
 */
using System;
using System.Linq;
using System.Text;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class MetadataInfo
    {
        public string Manufacturer
        {
            get;
            private set;
        }

        public string ProductName
        {
            get;
            private set;
        }

        public string Version
        {
            get;
            private set;
        }

        public string PackageVersion
        {
            get;
            private set;
        }

        public string ConfigurationName
        {
            get;
            private set;
        }

        public InstallationType InstallationType
        {
            get;
            private set;
        }

        public string Language
        {
            get;
            private set;
        }

        public string Architecture
        {
            get;
            private set;
        }

        /// <summary>
        /// Every string except configurationName must be non-empty, otherwise ArgumentException
        /// names the first bad one in the order checked. configurationName may be null or empty,
        /// and installationType is taken as given.
        /// </summary>
        public MetadataInfo(string manufacturer, string productName, string version, string packageVersion, string configurationName, InstallationType installationType, string languange, string architecture)
        {
            if (string.IsNullOrEmpty(manufacturer))
            {
                throw new ArgumentException("manufacturer is null or empty");
            }
            if (string.IsNullOrEmpty(productName))
            {
                throw new ArgumentException("productName is null or empty");
            }
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentException("version is null or empty");
            }
            if (string.IsNullOrEmpty(packageVersion))
            {
                throw new ArgumentException("packageVersion is null or empty");
            }
            if (string.IsNullOrEmpty(languange))
            {
                throw new ArgumentException("languange is null or empty");
            }
            if (string.IsNullOrEmpty(architecture))
            {
                throw new ArgumentException("architecture is null or empty");
            }

            Manufacturer = manufacturer;
            ProductName = productName;
            Version = version;
            PackageVersion = packageVersion;
            InstallationType = installationType;
            ConfigurationName = configurationName;
            Language = languange;
            Architecture = architecture;
        }

        /// <summary>
        /// Joins the fields with '_' in a fixed order. For example, Manufacturer A, ProductName B,
        /// Version 1.0, PackageVersion 2, no configuration, Language EN and Architecture X64 give
        /// A_B_1.0_2_T_EN_X64, where T is whatever InstallationCharacterFormatter returns for the
        /// type.
        /// </summary>
        public override string ToString()
        {
            char separator = '_';
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(Manufacturer);
            stringBuilder.Append(separator);
            stringBuilder.Append(ProductName);
            stringBuilder.Append(separator);
            stringBuilder.Append(Version);
            stringBuilder.Append(separator);
            stringBuilder.Append(PackageVersion);
            stringBuilder.Append(separator);
            // The separator is appended inside this branch, so an empty configuration leaves no
            // doubled underscore.
            if (!string.IsNullOrEmpty(ConfigurationName))
            {
                stringBuilder.Append(ConfigurationName);
                stringBuilder.Append(separator);
            }
            stringBuilder.Append(InstallationCharacterFormatter.ToString(InstallationType));
            stringBuilder.Append(separator);
            stringBuilder.Append(this.Language);
            stringBuilder.Append(separator);
            stringBuilder.Append(this.Architecture);
            return stringBuilder.ToString();
        }
    }
}

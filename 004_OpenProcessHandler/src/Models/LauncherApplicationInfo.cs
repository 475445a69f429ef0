using System;

namespace OpenProcessHandler.Models
{
    /// <summary>
    /// Class about a software (MSI) application.
    /// </summary>
    internal class LauncherApplicationInfo : ApplicationInfoBase
    {
        /// <summary>
        /// Gets or sets the application manufacturere.
        /// </summary>
        public string ManufacturerName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        public string ProductName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the product version.
        /// </summary>
        public string ProductVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the package revision.
        /// </summary>
        public string PackageRevision
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the unique id of the application. Not usable here, so not set.
        /// </summary>
        public override string ID
        {
            get
            {
                // The ID is the display text, so two launcher applications with the same four
                // fields count as the same application.
                return this.DisplayName;
            }

            // Values assigned here are ignored.
            set
            {
                // Do not set the ID here, because its not usable for launcher based applications
            }
        }

        /// <summary>
        /// Gets the name to display in UI.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // Example: "Contoso", "Tool", "1.0", "3" gives "Contoso Tool 1.0 3". Null parts
                // become empty text.
                return string.Format("{0} {1} {2} {3}", this.ManufacturerName, this.ProductName, this.ProductVersion, this.PackageRevision);
            }
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this object.</param>
        /// <returns>true if the current object is equal to the other parameter; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            LauncherApplicationInfo nObj = obj as LauncherApplicationInfo;
            if (nObj == null)
            {
                return false;
            }

            // These comparisons follow the current culture, while AddApplicationInfos matches IDs
            // with the invariant culture.
            return
                String.Compare(this.ManufacturerName, nObj.ManufacturerName, StringComparison.CurrentCultureIgnoreCase) == 0 &&
                String.Compare(this.ProductName, nObj.ProductName, StringComparison.CurrentCultureIgnoreCase) == 0 &&
                String.Compare(this.ProductVersion, nObj.ProductVersion, StringComparison.CurrentCultureIgnoreCase) == 0 &&
                String.Compare(this.PackageRevision, nObj.PackageRevision, StringComparison.CurrentCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current object.</returns>
        public override int GetHashCode()
        {
            // Like Equals, this ignores case; a null part hashes as an empty one.
            return
                StringComparer.CurrentCultureIgnoreCase.GetHashCode(ManufacturerName ?? string.Empty) ^
                StringComparer.CurrentCultureIgnoreCase.GetHashCode(ProductName ?? string.Empty) ^
                StringComparer.CurrentCultureIgnoreCase.GetHashCode(ProductVersion ?? string.Empty) ^
                StringComparer.CurrentCultureIgnoreCase.GetHashCode(PackageRevision ?? string.Empty);
        }
    }
}

using System;
using System.Collections.Generic;

namespace OpenProcessHandler.Models
{
    /// <summary>
    /// Class about a software application (MCM/CCM).
    /// </summary>
    internal class CcmDeploymentType
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CcmDeploymentType"/> class.
        /// </summary>
        public CcmDeploymentType()
        {
            // Starts empty so Equals and GetHashCode never read a null set unless a caller assigns
            // null.
            this.ApplicationGroupIDs = new HashSet<int>();
        }

        /// <summary>
        /// Gets or sets the CI unique ID of this instance.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the name of this instance.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the last user action was a install or uninstall action by this <see cref="CcmDeploymentType"/> specific.
        /// </summary>
        public bool WasTrigger { get; set; }

        /// <summary>
        /// Gets or sets the install action to do: Install or Uninstall.
        /// </summary>
        public CcmInstallAction InstallAction { get; set; }

        /// <summary>
        /// Gets or sets the application (deployment type) gorup IDs, which are required by this deployment type.
        /// </summary>
        public HashSet<int> ApplicationGroupIDs { get; set; }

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

            CcmDeploymentType nObj = obj as CcmDeploymentType;
            if (nObj == null)
            {
                return false;
            }

            // The group ID sets are compared by their elements, so separate sets holding the same
            // IDs are equal.
            return 
                string.Compare(this.ID, nObj.ID, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                string.Compare(this.Name, nObj.Name, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                this.InstallAction == nObj.InstallAction &&
                this.ApplicationGroupIDs.SetEquals(nObj.ApplicationGroupIDs);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current object.</returns>
        public override int GetHashCode()
        {
            // This throws when ID or Name is null. Like Equals, it ignores case and takes the
            // group IDs by their count, not by the set object.
            return
                StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.ID) ^
                StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.Name) ^
                this.InstallAction.GetHashCode() ^
                this.ApplicationGroupIDs.Count.GetHashCode();
        }
    }
}

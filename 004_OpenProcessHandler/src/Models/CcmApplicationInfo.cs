namespace OpenProcessHandler.Models
{
    /// <summary>
    /// Class about a software application (MCM/SCCM application).
    /// </summary>
    internal class CcmApplicationInfo : ApplicationInfoBase
    {
        /// <summary>
        /// Gets or sets the CI unique id of the application.
        /// </summary>
        public override string ID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name with revision of the application (user visible name).
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the install action of the application.
        /// </summary>
        public CcmInstallAction InstallAction
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the current revision of the application.
        /// </summary>
        public string Revision
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is a machine target.
        /// </summary>
        public bool IsMachineTarget
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name to display in UI.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Gets or sets the ccm deployment type which triggerd this install action.
        /// </summary>
        public CcmDeploymentType TriggeringDeploymentType
        {
            get;
            set;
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

            CcmApplicationInfo nObj = obj as CcmApplicationInfo;
            if (nObj == null)
            {
                return false;
            }

            // TriggeringDeploymentType is not compared, so entries that differ only in it are
            // equal.
            return
                string.Compare(this.ID, nObj.ID, System.StringComparison.CurrentCultureIgnoreCase) == 0 &&
                this.InstallAction == nObj.InstallAction &&
                string.Compare(this.Name, nObj.Name, System.StringComparison.CurrentCultureIgnoreCase) == 0 &&
                string.Compare(this.Revision, nObj.Revision, System.StringComparison.CurrentCultureIgnoreCase) == 0 &&
                this.IsMachineTarget == nObj.IsMachineTarget;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current object.</returns>
        public override int GetHashCode()
        {
            // This throws when ID, Name or Revision is null. Like Equals, it ignores case.
            return
                System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.ID) ^
                this.InstallAction.GetHashCode() ^
                System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Name) ^
                System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Revision) ^
                this.IsMachineTarget.GetHashCode();
        }

        /// <summary>
        /// Parses the install action string.
        /// </summary>
        /// <param name="installAction">The install action string.</param>
        public static CcmInstallAction ParseInstallAction(string installAction)
        {
            // Any other text, such as "Repair", gives Unknown. Null input throws.
            CcmInstallAction result = CcmInstallAction.Unknown;
            if (installAction.Equals("Install", System.StringComparison.InvariantCultureIgnoreCase))
            {
                result = CcmInstallAction.Install;
            }
            else if (installAction.Equals("Uninstall", System.StringComparison.InvariantCultureIgnoreCase))
            {
                result = CcmInstallAction.Uninstall;
            }
            return result;
        }
    }
}

namespace OpenProcessHandler.Models
{
    using System;

    /// <summary>
    /// Class to present any kind of application (CCM or MSI)
    /// </summary>
    internal abstract class ApplicationInfoBase
    {
        /// <summary>
        /// Gets or sets the unique ID of the application.
        /// </summary>
        public abstract string ID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name to display in UI.
        /// </summary>
        public abstract string DisplayName
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a CCM application.
        /// </summary>
        public bool IsCcmApplicationInfo
        {
            get
            {
                // This checks the exact type, so a subclass of CcmApplicationInfo counts as
                // non-CCM.
                return this.GetType().Equals(typeof(CcmApplicationInfo));
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a non CCM application (like launcher application).
        /// </summary>
        public bool IsNoCcmApplicationInfo
        {
            get
            {
                return !this.GetType().Equals(typeof(CcmApplicationInfo));
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a triggering deployment type.
        /// </summary>
        public bool HasTriggeringDeploymentType
        {
            get
            {
                // The cast runs only after the exact type check above has succeeded.
                return this.GetType().Equals(typeof(CcmApplicationInfo)) &&
                    ((CcmApplicationInfo)this).TriggeringDeploymentType != null;
            }
        }
    }
}

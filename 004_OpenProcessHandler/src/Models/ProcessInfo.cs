using System;

namespace OpenProcessHandler.Models
{
    /// <summary>
    /// Class for storing information about a process.
    /// </summary>
    class ProcessInfo
    {
        /// <summary>
        /// Gets or sets the name of the process.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the process manufacturer.
        /// </summary>
        public string ManufacturerName { get; set; }

        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the description of the process.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets a value indicating whether the process is asked for closing.
        /// </summary>
        public bool WaitingForClosing { get; set; }

        /// <summary>
        /// Gets the process as a displayable string.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(Description))
                {
                    // With Description "Text Editor" and Name "notepad" this gives "Text Editor
                    // (notepad)".
                    return string.Format("{0} ({1})", Description, Name);
                }
                else
                {
                    // An empty Description falls back to the bare name, which is null if Name was
                    // never set.
                    return Name;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessInfo"/> class.
        /// </summary>
        public ProcessInfo()
        {
            WaitingForClosing = false;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ProcessInfo info = obj as ProcessInfo;

            if (info == null)
            {
                return false;
            }

            // Names are compared ignoring case under the current culture, and two null fields
            // count as equal. WaitingForClosing also takes part, so the same process with a
            // different closing flag is not equal.
            return string.Compare(this.Name, info.Name, StringComparison.CurrentCultureIgnoreCase) == 0
                && string.Compare(this.ManufacturerName, info.ManufacturerName, StringComparison.CurrentCultureIgnoreCase) == 0
                && string.Compare(this.ProductName, info.ProductName, StringComparison.CurrentCultureIgnoreCase) == 0
                && string.Compare(this.Description, info.Description, StringComparison.CurrentCultureIgnoreCase) == 0
                && this.WaitingForClosing == info.WaitingForClosing;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            // Like Equals, the fields are hashed ignoring case. Null fields add 0 to the XOR, so a
            // null field and an empty field hash differently.
            return (Name == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name))
                ^ (ManufacturerName == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(ManufacturerName))
                ^ (ProductName == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(ProductName))
                ^ (Description == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(Description))
                ^ WaitingForClosing.GetHashCode();
        }
    }
}

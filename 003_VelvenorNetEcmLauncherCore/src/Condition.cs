using System;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Represents a condition.
    /// </summary>
    public class Condition
    {
        #region Properties
        /// <summary>
        /// Gets the condition type.
        /// </summary>
        public ConditionType ConditionType { get; private set; }

        /// <summary>
        /// Gets the resource.
        /// </summary>
        public string Resource { get; private set; }

        /// <summary>
        /// Gets a boolean value indicating whether the resource is allowed or not.
        /// </summary>
        public bool Allowed { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes an instance of class <see cref="Velvenor.NetEcm.Launcher.Core.Condition"/>.
        /// </summary>
        /// <param name="conditionType">The condition type.</param>
        /// <param name="resource">The resource.</param>
        /// <param name="allowed">Whether the resource is allowed or not.</param>
        public Condition(ConditionType conditionType, string resource, bool allowed)
        {
            // Resource is not checked; a null resource makes Equals and CheckCondition throw.
            this.ConditionType = conditionType;
            this.Resource = resource;
            this.Allowed = allowed;
        }
        #endregion

        #region Overrides
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            Condition c = obj as Condition;
            if (c == null)
            {
                return false;
            }
            // Resource is compared ignoring case, and GetHashCode below hashes it the same way.
            return
                this.ConditionType == c.ConditionType &&
                this.Resource.Equals(c.Resource, StringComparison.CurrentCultureIgnoreCase) &&
                this.Allowed == c.Allowed;
        }

        public override int GetHashCode()
        {
            return (this.ConditionType.ToString() + this.Allowed.ToString()).GetHashCode() ^
                StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Resource);
        }
        #endregion
    }
}

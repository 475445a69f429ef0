namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// The result of checking one condition.
    /// </summary>
    public class ConditionCheckResult
    {
        /// <summary>
        /// Gets or sets the checked condition.
        /// </summary>
        public Condition Condition { get; set; }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the condition is complied with.
        /// </summary>
        public bool Complied { get; set; }
    }
}

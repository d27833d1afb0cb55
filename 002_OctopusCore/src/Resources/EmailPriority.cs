namespace Octopus.Core.Resources
{
    /// <summary>
    /// Priority of the email notification
    /// </summary>
    public enum EmailPriority
    {
        /// <summary>
        /// Normal priority indicates none of the urgency headers will be attached to the email notification
        /// </summary>
        Normal,

        /// <summary>
        /// Low priority indicates low urgency headers will be attached to the email notification
        /// </summary>
        Low,

        /// <summary>
        /// High priority indicates high urgency headers will be attached to the email notification
        /// </summary>
        High
    }
}

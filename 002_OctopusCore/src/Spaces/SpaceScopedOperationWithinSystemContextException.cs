namespace Octopus.Core.Spaces
{
    /// <summary>
    /// Indicates that we tried to perform an action on a space-scoped model while in a system context.
    /// When performing method home, you can get this error if the route is wrong and the middleware did not selected the
    /// correct spaces partitions.
    /// </summary>
    public class SpaceScopedOperationWithinSystemContextException : Exception
    {
        /// <summary>
        /// Message is fixed; the exception carries no space or model details.
        /// </summary>
        public SpaceScopedOperationWithinSystemContextException() : base("Attempted to act on a space-scoped model within a system context")
        {
        }
    }
}

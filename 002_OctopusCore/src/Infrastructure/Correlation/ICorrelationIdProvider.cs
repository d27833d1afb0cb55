namespace Octopus.Core.Infrastructure.Correlation
{
    /// <summary>
    /// Keeps one correlation id for the whole current operation.
    /// </summary>
    public interface ICorrelationIdProvider
    {
        CorrelationId CorrelationId { get; }

        /// <summary>
        /// Adopt another correlation id, i.e. use this value as the correlation id for the life time of the current operation
        /// this usually does not need to be called by any user code
        /// </summary>
        void AdoptCorrelationId(CorrelationId newCorrelationId);
    }
}

/*
 * Metadata key names for the message bus; nameof makes each value equal to its constant's own
 * name.
 */
namespace Octopus.Core.Infrastructure.MessageBus
{
    internal static class MessageBusMetadataKeys
    {
        public const string CorrelationId = nameof(CorrelationId);
        public const string ClusterWideOnly = nameof(ClusterWideOnly);
    }
}

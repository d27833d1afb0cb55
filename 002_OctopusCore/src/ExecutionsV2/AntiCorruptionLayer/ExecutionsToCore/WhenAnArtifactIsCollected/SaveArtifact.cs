/*
 * Stores an artifact collected during an offline drop, passing the event's server task id,
 * artifact name, correlation id and content attachment key to
 * OfflineDropArtifactStore.SaveArtifact inside a tracing activity.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.OfflineDrop;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnArtifactIsCollected
{
    [Endpoint("CoreEndpoint")]
    public class SaveArtifact : IHandleMessages<OfflineDropCollectArtifactSucceededServiceBusEvent>
    {
        private OfflineDropArtifactStore offlineDropArtifactStore;

        public SaveArtifact(OfflineDropArtifactStore offlineDropArtifactStore)
        {
            this.offlineDropArtifactStore = offlineDropArtifactStore;
        }

        public async Task Handle(OfflineDropCollectArtifactSucceededServiceBusEvent message, IMessageHandlerContext context)
        {
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropCollectArtifactSucceededServiceBusEvent");
            // The content is referred to by its attachment key; this handler passes the key on and
            // does not read the content.
            await offlineDropArtifactStore.SaveArtifact(message.ServerTaskId, message.ArtifactName, message.CorrelationId, message.ContentAttachmentKey, context.CancellationToken);
        }
    }
}

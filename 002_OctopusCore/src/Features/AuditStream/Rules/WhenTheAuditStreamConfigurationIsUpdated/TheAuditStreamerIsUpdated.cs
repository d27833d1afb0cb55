/*
 * Runs on every node when the audit stream configuration changes. It reloads the "audit-stream"
 * document, hands it to this node's audit streamer, then raises a Modified event through that
 * streamer to record the change.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Features.AuditStream.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.AuditStream.Rules.WhenTheAuditStreamConfigurationIsUpdated
{
    public class TheAuditStreamerIsUpdated : IEventuallyHandleEventOnEveryNode<AuditableStreamConfigurationUpdatedEvent>
    {
        readonly IAuditStreamer auditStreamer;
        readonly IIdAllocator idAllocator;
        readonly IReadOnlyDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore;

        public TheAuditStreamerIsUpdated(IAuditStreamer auditStreamer, IDocumentStore<AuditStreamConfiguration, string> auditStreamDocumentStore, IIdAllocator idAllocator)
        {
            this.auditStreamer = auditStreamer;
            this.auditStreamDocumentStore = auditStreamDocumentStore;
            this.idAllocator = idAllocator;
        }
        
        public async Task Handle(AuditableStreamConfigurationUpdatedEvent e, CancellationToken cancellationToken)
        {
            // The event carries no data, so the configuration is read fresh from the store.
            await auditStreamer.SetAuditStreamConfiguration(await auditStreamDocumentStore.GetAsync("audit-stream", cancellationToken), cancellationToken);
            var id = await idAllocator.AllocateIdAsync<Event, string>(cancellationToken);
            // Raised after the new configuration is applied, so the change event is streamed with
            // the updated settings.
            auditStreamer.EventRaised(Event.Build(EventCategory.Modified).Append("AuditStream Configuration was changed.").Build(id));
        }
    }
}

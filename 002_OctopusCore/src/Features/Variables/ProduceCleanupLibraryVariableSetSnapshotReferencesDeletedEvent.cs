/*
 * Turns deleted releases and deleted runbook snapshots into API events for the message bus, one
 * per distinct library variable set snapshot id. Each of the two nested producers gathers the
 * snapshot ids its events reference, and both pass them to the shared CreateApiEvents.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Releases.DomainEvents;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Variables;

public static class ProduceCleanupLibraryVariableSetSnapshotReferencesDeletedEvent
{
    static ApiEventAndDestination[] CreateApiEvents(string[] libraryVariableSetSnapshotIds)
    {
        // An empty id list returns an empty array straight away.
        if (libraryVariableSetSnapshotIds.Length == 0) return System.Array.Empty<ApiEventAndDestination>();

        // Each id is wrapped as a database variable set id in its own event.
        return libraryVariableSetSnapshotIds
            .Select(id => new ApiEventAndDestination(new LibraryVariableSetSnapshotReferencesDeletedEvent(new VariableSetDatabaseId(id)), MessageDestination.MessageBus))
            .ToArray();
    }
    
    public class FromReleaseDeleted : IProduceApiEventsFrom<ReleaseDeletedDomainEvent>
    {
        public ApiEventAndDestination[] ProduceApiEvents(IReadOnlyCollection<ReleaseDeletedDomainEvent> domainEvents)
        {
            // Distinct applies across the whole batch, so two deleted releases that both reference
            // snapshot X give one event for X.
            return CreateApiEvents(domainEvents.SelectMany(d => d.Release.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId)).Distinct().ToArray());
        }
    }
    
    public class FromRunbookSnapshot : IProduceApiEventsFrom<RunbookSnapshotDeletedDomainEvent>
    {
        public ApiEventAndDestination[] ProduceApiEvents(IReadOnlyCollection<RunbookSnapshotDeletedDomainEvent> domainEvents)
        {
            // Same de-duplication as for releases, applied to the snapshots of deleted runbook
            // snapshots.
            return CreateApiEvents(domainEvents.SelectMany(d => d.RunbookSnapshot.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId)).Distinct().ToArray());
        }
    }
}

/*
 * Produces audit events for maintenance configuration changes, where each of the three overrides
 * yields exactly one builder of the matching category with a fixed message and never reads the
 * documents passed in.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Model.Maintenance;

namespace Octopus.Core.Model.Events.Contributors;

public class MaintenanceConfigurationEventContributor : DefaultEventContributor<MaintenanceConfiguration, string>
{
    public override async IAsyncEnumerable<EventBuilder> Created(MaintenanceConfiguration task, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Awaiting an already completed task gives the async iterator an await without pausing it.
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Created)
            .Append("Maintenance Configuration was created.");
    }

    /// <summary>
    /// Since neither document is compared, the message never says which settings changed.
    /// </summary>
    public override async IAsyncEnumerable<EventBuilder> Modified(MaintenanceConfiguration fromDocument, MaintenanceConfiguration toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Modified)
            .Append("Maintenance Configuration was changed.");
    }

    public override async IAsyncEnumerable<EventBuilder> Deleted(MaintenanceConfiguration task, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Deleted)
            .Append("Maintenance Configuration was deleted.");
    }
}

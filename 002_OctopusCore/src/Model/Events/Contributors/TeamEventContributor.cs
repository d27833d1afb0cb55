/*
 * Builds audit events for a Team's lifecycle changes: creation, modification and deletion. Each
 * method yields exactly one event builder, tagged with the team's space, whose message names the
 * team through a reference.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Model.Events.Contributors;

public class TeamEventContributor : IContributeEvent<Team, string>
{
    public async IAsyncEnumerable<EventBuilder> Created(
        Team document,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Awaiting an already completed task keeps the method async while it has nothing to wait
        // on.
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Created, document.SpaceId).Append("Team ")
            .AppendReference(document)
            .Append(" was created");
    }

    public async IAsyncEnumerable<EventBuilder> Modified(
        Team fromDocument,
        Team toDocument,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Only the new state supplies the space and reference, so the message names the team as it
        // is after the change.
        yield return Event.Build(EventCategory.Modified, toDocument.SpaceId).Append("Team ")
            .AppendReference(toDocument)
            .Append(" was modified");
    }

    public async IAsyncEnumerable<EventBuilder> Deleted(
        Team document,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The deleted document still supplies the space and reference.
        yield return Event.Build(EventCategory.Deleted, document.SpaceId).Append("Team ")
            .AppendReference(document)
            .Append(" was deleted");
    }
}

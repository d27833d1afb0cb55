/*
 * Turns build information records into audit event messages. A created or deleted record yields
 * one event in the record's space, naming the record, its package and its version. A modification
 * yields no event.
 */
using Octopus.Core.Model.Packages;

namespace Octopus.Core.Model.Events.Contributors;

public class BuildInformationPersistenceModelEventContributor : DefaultEventContributor<BuildInformationPersistenceModel, string?>
{
    public override async IAsyncEnumerable<EventBuilder> Created(BuildInformationPersistenceModel document, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Awaiting an already completed task lets this async iterator contain an await without
        // suspending, so the event is produced straight away.
        await Task.CompletedTask;
        // The event is tied to the record's SpaceId, links its Id under the label "Build
        // Information", and shows Version in its ToString form.
        yield return Event.Build(EventCategory.BuildInformationCreated, document.SpaceId)
            .AppendReference("Build Information", document.Id)
            .Append(" for package ")
            .Append(document.PackageId)
            .Append(" version ")
            .Append(document.Version.ToString())
            .Append(" was created");
    }

    public override async IAsyncEnumerable<EventBuilder> Modified(
        BuildInformationPersistenceModel fromDocument,
        BuildInformationPersistenceModel toDocument,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Modifications produce an empty sequence, so edits to build information are never
        // recorded as events.
        yield break;
    }

    public override async IAsyncEnumerable<EventBuilder> Deleted(BuildInformationPersistenceModel document, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Built the same way as in Created, except for the category and the closing words.
        yield return Event.Build(EventCategory.BuildInformationDeleted, document.SpaceId)
            .AppendReference("Build Information", document.Id)
            .Append(" for package ")
            .Append(document.PackageId)
            .Append(" version ")
            .Append(document.Version.ToString())
            .Append(" was deleted");
    }
}

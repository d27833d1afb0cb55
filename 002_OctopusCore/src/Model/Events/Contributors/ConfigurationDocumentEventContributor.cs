/*
 * Produces audit event builders for configuration documents, emitting exactly one event each time
 * a document is created, modified or deleted. Each event carries a one-sentence message built from
 * the document's name. None of the events is tied to a space. The class is closed over each
 * concrete configuration type and registered per type in the container module.
 */
using System.Runtime.CompilerServices;
using Octopus.Data.Model;
using Octopus.Data.Model.Configuration;

namespace Octopus.Core.Model.Events.Contributors
{
    public class ConfigurationDocumentEventContributor<TConfigurationDocument> : DefaultEventContributor<TConfigurationDocument, string>
        where TConfigurationDocument : class, IConfigurationDocument, IId<string>, INamed
    {
        public override async IAsyncEnumerable<EventBuilder> Created(TConfigurationDocument task, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Gives the async iterator an await while doing no real asynchronous work, so the
            // single event is yielded synchronously.
            await Task.CompletedTask;
            // The null argument leaves the event without a space, since configuration documents
            // are server-wide here.
            yield return Event.Build(EventCategory.Created, null)
                              .Append($"{task.Name} was created.");
        }

        public override async IAsyncEnumerable<EventBuilder> Modified(TConfigurationDocument fromDocument, TConfigurationDocument toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The message uses the name from before the change, so a rename reads as the old name
            // "was changed".
            yield return Event.Build(EventCategory.Modified, null)
                              .Append($"{fromDocument.Name} was changed.");
        }

        public override async IAsyncEnumerable<EventBuilder> Deleted(TConfigurationDocument task, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            yield return Event.Build(EventCategory.Deleted, null)
                              .Append($"{task.Name} was deleted.");
        }
    }
}

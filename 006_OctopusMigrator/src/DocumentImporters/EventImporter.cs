/*
 * Imports audit events without an owner, matching them by message, occurrence time, category and
 * username. Events older than the context's cutoff are filtered out and counted. An event already
 * stored is returned untouched; a new one has its project, environment, tenant, user and related
 * document ids, plus the document ids inside its message references, remapped through the identity
 * map.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class EventImporter : ConventionBasedImporter<Event, EventValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var @event = source.As<Event>();
            return new KeyAndOwner {Key = MakeKey(@event), OwnerId = null};
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Event destination)
        {
            return MakeKey(destination);
        }

        private string MakeKey(Event @event)
        {
            // Concatenates with no separators, and a null username becomes "-"; for example,
            // "Deployed", ticks 100, category "X" and no user give "Deployed100X-".
            return @event.Message + @event.Occurred.UtcTicks + @event.Category + (@event.Username ?? "-");
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            var @event = source.As<Event>();

            if (context.Oldest > @event.Occurred)
            {                
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "Event");
                return false;
            }
            return true;
        }

        protected override Event Convert(ImportedDocument source, ImportContext context, string id, Event existing)
        {
            // A matched event is never overwritten, so re-importing the same events changes
            // nothing.
            if (existing != null)
                return existing;
            var destination = base.Convert(source, context, id, null);
            destination.ChangeSpecialRelatedDocumentReferences(context.IdentityMap.RemapOptional(destination.ProjectId), context.IdentityMap.RemapOptional(destination.EnvironmentId), context.IdentityMap.RemapOptional(destination.TenantId));
            // A user id with no mapping keeps its source value.
            destination.UserId = context.IdentityMap.RemapOptional(destination.UserId) ?? destination.UserId;
            context.IdentityMap.RemapOptional(destination.RelatedDocumentIds);
            RemapMessageReferences(context, destination);
            return destination;
        }

        private static void RemapMessageReferences(ImportContext context, Event destination)
        {
            // A reference whose document has no mapping points at "NotFound", but keeps its start
            // index and length; ToArray materialises the new list before Clear, which would
            // otherwise empty the sequence being read.
            var references = destination.MessageReferences.Select(
                reference =>
                    new EventReference(context.IdentityMap.RemapOptional(reference.ReferencedDocumentId) ?? "NotFound",
                        reference.StartIndex, reference.Length)).ToArray();
            destination.MessageReferences.Clear();
            destination.MessageReferences.AddRange(references);
        }
    }
}

/*
 * Builds audit events for documents touched by a cascade delete. One method describes a
 * referencing document that was changed to drop its reference to a deleted document; the other
 * describes a document that was itself deleted. Both attach the deletion explanation as details,
 * add the owner's contributions, bind the owner as the model and return the builder rather than a
 * finished event.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Deletion
{
    class CascadeDeleteEventBuilder
    {
        public static EventBuilder<TDocument> BuildModifiedEventFromCascadeDelete<TDocument>(DeletionContext context, TDocument owner) where TDocument : class
        {
            // The as-cast gives a null space id when the owner does not implement IMayHaveSpace.
            var @event = Event.Build(EventCategory.Modified, (owner as IMayHaveSpace)?.SpaceId)
                .Append("Document ")
                .AppendReference(context.ReferencingDocumentName, context.ReferencingDocumentId)
                .Append(" was modified to remove a reference to ")
                .AppendReference(context.ReferencedDocumentName, context.ReferencedDocumentId)
                .Append(" which was deleted.")
                .WithDetails(context.DeletionExplanation)
                .WithOwnerContributions(owner)
                .ForModel(owner);
            return @event;
        }

        public static EventBuilder<TDocument> BuildDeletedEventFromCascadeDelete<TDocument, TKey>(DeletionContext context, TDocument owner) where TDocument : class, IId<TKey>, IMayHaveSpace
        {
            // The type constraint guarantees IMayHaveSpace, so the space id is read directly; the
            // name is null for owners that are not INamed, but the Id is still passed.
            var @event = Event.Build(EventCategory.Deleted, owner.SpaceId)
                .Append("Document ")
                .AppendReference((owner as INamed)?.Name, owner.Id)
                .Append(" was deleted.")
                .WithDetails(context.DeletionExplanation)
                .WithOwnerContributions(owner)
                .ForModel(owner);
            return @event;
        }
    }
}

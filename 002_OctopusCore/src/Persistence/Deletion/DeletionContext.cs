/*
 * Immutable bundle of values handed to a deletion rule's special-case action: the event store, the
 * ids and names of the document being deleted and of the document that refers to it, and an
 * explanation text.
 */
using Octopus.Core.Model.Events;

namespace Octopus.Core.Persistence.Deletion
{
    public class DeletionContext
    {
        /// <summary>
        /// The constructor takes both ids before both names, unlike the property order. All four
        /// are strings, so swapping positional arguments still compiles and silently crosses the
        /// values.
        /// </summary>
        public DeletionContext(IEventStore eventStore, string referencedDocumentId, string referencingDocumentId,
            string referencedDocumentName, string referencingDocumentName, string deletionExplanation)
        {
            EventStore = eventStore;
            ReferencedDocumentId = referencedDocumentId;
            ReferencedDocumentName = referencedDocumentName;
            ReferencingDocumentId = referencingDocumentId;
            ReferencingDocumentName = referencingDocumentName;
            DeletionExplanation = deletionExplanation;
        }

        public IEventStore EventStore { get; }
        public string ReferencedDocumentId { get; }
        public string ReferencedDocumentName { get; }
        public string ReferencingDocumentId { get; }
        public string ReferencingDocumentName { get; }
        public string DeletionExplanation { get; }
    }
}

/*
 * Carries the details of one deletion, made up of the referenced document, the document that
 * refers to it, the event store and an explanation, into a deletion rule's special-case action;
 * its values are fixed once built.
 */
using Octopus.Core.Model.Events;

namespace Octopus.Core.Persistence.Database.Deletion;

public class DeletionContext
{
    /// <summary>
    /// The constructor takes both ids before both names, unlike the property order, so callers pass
    /// referenced id, referencing id, referenced name, referencing name.
    /// </summary>
    public DeletionContext(IEventStore eventStore, string referencedDocumentId, object referencingDocumentId, string referencedDocumentName, string referencingDocumentName, string deletionExplanation)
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
    public object ReferencingDocumentId { get; }
    public string ReferencingDocumentName { get; }
    public string DeletionExplanation { get; }
}

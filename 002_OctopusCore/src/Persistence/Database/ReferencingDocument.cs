/*
 * Describes a document that references another, identified by its id, name and relationship, with
 * the document object itself attached. Equality and hashing use only the id, name and
 * relationship, so two instances wrapping different Document objects compare equal.
 */
namespace Octopus.Core.Persistence.Database
{
    public class ReferencingDocument<TId> : IReferencingDocument<TId>
    {
        public ReferencingDocument(TId documentId, string documentName, string relationship, object document)
        {
            DocumentId = documentId;
            DocumentName = documentName;
            Relationship = relationship;
            Document = document;
        }

        object IReferencingDocument.DocumentId => DocumentId!;

        public TId DocumentId { get; }

        public string DocumentName { get; }

        public string Relationship { get; }

        public object Document { get; }
        
        public bool Equals(IReferencingDocument? other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Equals(DocumentId, other.DocumentId) && string.Equals(DocumentName, other.DocumentName) && Relationship == other.Relationship;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            // Equals(object) requires the exact same runtime type, and the == and != operators
            // route through object.Equals(left, right), which calls it. So == against another
            // IReferencingDocument implementation is false even with matching fields, while
            // Equals(IReferencingDocument) would be true.
            return Equals((IReferencingDocument)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply-by-397 combination wrap on overflow instead of
                // throwing, and a null field contributes 0.
                return (((DocumentId != null ? DocumentId!.GetHashCode() : 0) * 397) ^ (DocumentName != null ? DocumentName.GetHashCode() : 0)) * 397 ^ (Relationship != null ? Relationship.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ReferencingDocument<TId>? left, IReferencingDocument? right) => Equals(left, right);
        
        public static bool operator !=(ReferencingDocument<TId>? left, IReferencingDocument? right) => !Equals(left, right);
    }
}

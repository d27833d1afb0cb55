// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using Octopus.Data.Model;

namespace Nevermore.RelatedDocuments
{
    /// <summary>Called after each insert or update, to write the rows a document relates to.</summary>
    public interface IRelatedDocumentStore
    {
        void PopulateRelatedDocuments<TDocument>(IRelationalTransaction transaction, TDocument instance) where TDocument : class, IId;
    }
}

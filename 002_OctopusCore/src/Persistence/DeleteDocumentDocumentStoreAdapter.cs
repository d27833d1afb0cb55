/*
 * Exposes a document store's removal through IDeleteDocument, so a document can be deleted as a
 * related item of something else.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public class DeleteDocumentDocumentStoreAdapter<TDocument, TKey> : IDeleteDocument<TDocument, TKey> where TDocument : class, IId<TKey>
{
    private readonly IDocumentStore<TDocument, TKey> relatedDocumentStore;

    public DeleteDocumentDocumentStoreAdapter(IDocumentStore<TDocument, TKey> relatedDocumentStore)
    {
        // The store is wrapped once here, so every removal through this adapter runs through the
        // AsSystemRunner view and not the caller-supplied store.
        this.relatedDocumentStore = relatedDocumentStore.AsSystemRunner();
    }

    public async Task RemoveAsRelated(TDocument document, CancellationToken cancellationToken)
    {
        // Passing false for enforceVetoRules skips the veto rules that a plain Remove call applies
        // by default.
        await relatedDocumentStore.Remove(document, cancellationToken, false);
    }
}

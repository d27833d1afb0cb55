/*
 * Hands out slug setters for a document and key type, either directly or built around a document
 * store that the caller supplies.
 */
using Octopus.Data;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    public interface IDocumentSlugSetterFactory
    {
        IDocumentSlugSetter<TDocument, TKey> Get<TDocument, TKey>() where TDocument : class, IId<TKey>;

        /// <summary>
        /// Use this form when the setter has to work against a specific document store rather than
        /// a default one.
        /// </summary>
        IDocumentSlugSetter<TDocument, TKey>
            GetProvidingDocumentStoreParameter<TDocument, TKey>(IDocumentStore<TDocument, TKey> documentStore)
            where TDocument : class, IId<TKey>;
    }
}

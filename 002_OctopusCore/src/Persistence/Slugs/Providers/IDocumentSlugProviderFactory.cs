/*
 * Resolves slug providers either by document type, returned untyped as object, or typed from a
 * given document store.
 */
using System;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    public interface IDocumentSlugProviderFactory
    {
        object GetProviderFor(Type documentType);
        IDocumentSlugProvider<TDocument> GetForDocumentStore<TDocument, TKey>(IDocumentStore<TDocument, TKey> documentStore) where TDocument : class, IId<TKey>;
    }
}

/*
 * Resolves slug providers from an Autofac lifetime scope, either by a document type known only at
 * runtime or for a given document store, which is handed to the provider's constructor.
 */
using Autofac;

namespace Octopus.Core.Persistence.Slugs.Providers;

public class DocumentSlugProviderFactory : IDocumentSlugProviderFactory
{
    readonly ILifetimeScope lifetimeScope;

    public DocumentSlugProviderFactory(ILifetimeScope lifetimeScope)
    {
        this.lifetimeScope = lifetimeScope;
    }

    public object GetProviderFor(Type documentType)
    {
        // Closes the open generic interface over the runtime type, so a caller holding only a Type
        // gets the registered provider, returned untyped.
        var type = typeof(IDocumentSlugProvider<>).MakeGenericType(documentType);
        return lifetimeScope.Resolve(type);
    }

    public IDocumentSlugProvider<TDocument> GetForDocumentStore<TDocument, TKey>(
        IDocumentStore<TDocument, TKey> documentStore) where TDocument : class, Octopus.Data.Model.IId<TKey>
    {
        // The TypedParameter matches a constructor parameter of type IDocumentStore<TDocument,
        // TKey>, so a provider taking that store receives this instance.
        return lifetimeScope.Resolve<IDocumentSlugProvider<TDocument>>(new TypedParameter(typeof(IDocumentStore<TDocument, TKey>), documentStore));
    }
}

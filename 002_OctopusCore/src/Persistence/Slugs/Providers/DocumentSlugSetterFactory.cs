/*
 * Hands out document slug setters by resolving them from the injected Autofac lifetime scope, so
 * each setter comes from that scope's registrations.
 */
using Autofac;

namespace Octopus.Core.Persistence.Slugs.Providers;

public class DocumentSlugSetterFactory : IDocumentSlugSetterFactory
{
    readonly ILifetimeScope lifetimeScope;

    public DocumentSlugSetterFactory(ILifetimeScope lifetimeScope) => this.lifetimeScope = lifetimeScope;

    public IDocumentSlugSetter<TDocument, TKey> Get<TDocument, TKey>() where TDocument : class, Octopus.Data.Model.IId<TKey> => lifetimeScope.Resolve<IDocumentSlugSetter<TDocument, TKey>>();

    /// <summary>
    /// The store goes in as a typed parameter, so Autofac uses it for a matching constructor
    /// argument instead of resolving one.
    /// </summary>
    public IDocumentSlugSetter<TDocument, TKey> GetProvidingDocumentStoreParameter<TDocument, TKey>(IDocumentStore<TDocument, TKey> documentStore) where TDocument : class, Octopus.Data.Model.IId<TKey> => lifetimeScope.Resolve<IDocumentSlugSetter<TDocument, TKey>>(
        TypedParameter.From(documentStore));
}

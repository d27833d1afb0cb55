using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Data.Model;
using Octopus.Shared.Util;

namespace Octopus.Core.Persistence.Slugs.Providers;

/// <summary>
/// Gives a document without a slug one made from its name, unique among all documents of its type
/// (the document itself excluded). SlugProviderModule registers this first, so the space- and
/// project-scoped setters win for documents that fit their constraints.
/// </summary>
#pragma warning disable CS0618 // IDocumentSlugSetter is obsolete for new callers; this is its registered implementation
public class GenericSlugSetter<TDocument, TKey> : IDocumentSlugSetter<TDocument, TKey>
    where TDocument : class, IId<TKey>, ICanChangeSlug
{
    readonly IDocumentStore<TDocument, TKey> documentStore;

    public GenericSlugSetter(IDocumentStore<TDocument, TKey> documentStore)
    {
        // Clashes are looked up as the system, so documents the current user cannot view count too.
        this.documentStore = documentStore.AsSystemRunner();
    }

    public Task SetSlug(TDocument document, CancellationToken cancellationToken)
    {
        SlugSetting.SetUniqueSlug(documentStore, document, SlugScoping.ForSystem<TDocument>());
        return Task.CompletedTask;
    }
}

/// <summary>
/// As <see cref="GenericSlugSetter{TDocument,TKey}"/>, with the slug unique within the document's space.
/// </summary>
public class SpaceScopedSlugSetter<TDocument, TKey> : IDocumentSlugSetter<TDocument, TKey>
    where TDocument : class, IId<TKey>, ICanChangeSlug, IMayHaveSpace
{
    readonly IDocumentStore<TDocument, TKey> documentStore;

    public SpaceScopedSlugSetter(IDocumentStore<TDocument, TKey> documentStore)
    {
        this.documentStore = documentStore.AsSystemRunner();
    }

    public Task SetSlug(TDocument document, CancellationToken cancellationToken)
    {
        SlugSetting.SetUniqueSlug(documentStore, document, SlugScoping.ForSpace<TDocument>(document.SpaceId));
        return Task.CompletedTask;
    }
}

/// <summary>
/// As <see cref="GenericSlugSetter{TDocument,TKey}"/>, with the slug unique within the document's
/// project (in its space).
/// </summary>
public class ProjectScopedSlugSetter<TDocument, TKey> : IDocumentSlugSetter<TDocument, TKey>
    where TDocument : class, IId<TKey>, ICanChangeSlug, IMayHaveSpace, Model.Projects.IHaveProject
{
    readonly IDocumentStore<TDocument, TKey> documentStore;

    public ProjectScopedSlugSetter(IDocumentStore<TDocument, TKey> documentStore)
    {
        this.documentStore = documentStore.AsSystemRunner();
    }

    public Task SetSlug(TDocument document, CancellationToken cancellationToken)
    {
        SlugSetting.SetUniqueSlug(documentStore, document, SlugScoping.ForProject<TDocument>(document.SpaceId, document.ProjectId));
        return Task.CompletedTask;
    }
}
#pragma warning restore CS0618

static class SlugSetting
{
    /// <summary>
    /// An existing slug is kept, so setting again never renames a document; otherwise the first
    /// free slug from the name within the scope is set.
    /// </summary>
    public static void SetUniqueSlug<TDocument, TKey>(IDocumentStore<TDocument, TKey> documentStore, TDocument document, ISlugScopeExpressionProvider<TDocument> scope)
        where TDocument : class, IId<TKey>, ICanChangeSlug
    {
        if (!string.IsNullOrEmpty(document.Slug))
            return;

        var scopeExpression = scope.GetScopeExpression();
        var ownId = document.Id;
        var slug = SlugGenerator.GenerateSlug(
            document.Name,
            candidate => documentStore.Query()
                .Where(scopeExpression)
                .Where(d => d.Slug == candidate)
                .AsEnumerable()
                .Any(d => !Equals(d.Id, ownId)));

        document.ChangeSlug(slug);
    }
}

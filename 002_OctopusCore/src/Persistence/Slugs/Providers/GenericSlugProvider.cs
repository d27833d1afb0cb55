/*
 * Gives a document a slug when it has none, building the slug from the document's name and
 * checking the store for clashes. ShouldSetSlug and SetSlug apply the same empty test, so SetSlug
 * leaves an existing slug unchanged.
 */
using Octopus.Core.Model;
using Octopus.Shared.Util;

namespace Octopus.Core.Persistence.Slugs.Providers;

public class GenericSlugProvider<TDocument> : IDocumentSlugProvider<TDocument> where TDocument : class, Octopus.Data.Model.IId, ICanChangeSlug
{
    readonly IDocumentStore<TDocument, string> documentStore;

    public GenericSlugProvider(IDocumentStore<TDocument, string> documentStore)
    {
        this.documentStore = documentStore.AsSystemRunner();
    }

    public bool ShouldSetSlug(TDocument document)
    {
        return string.IsNullOrEmpty(document.Slug);
    }

    public async Task SetSlug(TDocument document, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (!string.IsNullOrEmpty(document.Slug))
            return;

        // A candidate counts as taken only when a document with a different Id already holds it,
        // so the document never clashes with itself.
        var newSlug = SlugGenerator.GenerateSlug(
            document.Name,
            slug => documentStore.Query().Any(d => d.Id != document.Id && d.Slug == slug));

        document.ChangeSlug(newSlug);
    }
}

/*
 * Derives slugs from names by giving SlugGenerator a callback that checks whether a candidate slug
 * is already taken within a scope. The scope expression comes from an ISlugScopeExpressionProvider
 * and filters the store's query before the slug comparison. An extension method keeps a target's
 * existing slug and derives one from its Name only when none is set.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Data.Model;
using Octopus.Shared.Util;

namespace Octopus.Core.Persistence.Slugs;

public class SlugProvider<TModel, TId> : ISlugProvider<TModel, TId> where TModel : class, IDocument<TId>, IHaveSlug
{
    readonly IReadOnlyDocumentStore<TModel, TId> documentStore;

    public SlugProvider(IDocumentStore<TModel, TId> documentStore) => this.documentStore = documentStore;

    public async Task<string?> DeriveSlugFromName(string name, ISlugScopeExpressionProvider<TModel> scopeExpressionProvider, CancellationToken cancellationToken)
    {
        var scopeExpression = scopeExpressionProvider.GetScopeExpression();
        return await SlugGenerator.GenerateSlugAsync(
            name,
            async (value, ct) =>
            {
                // Store scoping is removed, so only the supplied scope expression decides which
                // documents count as collisions.
                var docs = documentStore.WithoutScoping().Query()
                    .Where(scopeExpression);

                return await docs.Where(x => x.Slug == value).AnyAsync(ct);
            },
            cancellationToken
        );
    }

    /// <summary>
    /// Same as the overload above, but also passes maximumLength through to SlugGenerator.
    /// </summary>
    public async Task<string?> DeriveSlugFromName(string name, ISlugScopeExpressionProvider<TModel> scopeExpressionProvider, int maximumLength, CancellationToken cancellationToken)
    {
        var scopeExpression = scopeExpressionProvider.GetScopeExpression();
        return await SlugGenerator.GenerateSlugAsync(
            name,
            async (value, ct) =>
            {
                var docs = documentStore.WithoutScoping().Query()
                    .Where(scopeExpression);

                return await docs.Where(x => x.Slug == value).AnyAsync(ct);
            },
            maximumLength,
            cancellationToken
        );
    }
}

public static class SlugProviderExtensionMethods
{
    public static async Task<string> GetExistingOrNewSlug<TModel, TId>(this ISlugProvider<TModel, TId> slugProvider, TModel target, ISlugScopeExpressionProvider<TModel> scopeExpressionProvider, CancellationToken cancellationToken) where TModel : class, IDocument<TId>, IHaveSlug, ICanChangeSlug
    {
        // An empty slug counts as missing, so a null or empty Slug leads to derivation from Name.
        return !string.IsNullOrEmpty(target.Slug)
            ? target.Slug
            : await slugProvider.DeriveSlugFromName(target.Name, scopeExpressionProvider, cancellationToken);
    }
}

using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Slugs;

/// <summary>
/// Makes unique slugs, checking for duplicates only inside the scope that the expression provider
/// returns.
/// </summary>
public interface ISlugProvider<TModel, TId> where TModel : class, IDocument<TId>, IHaveSlug
{
    /// <summary>
    /// Derives a slug from a name
    /// </summary>
    /// <param name="name">The name of the object</param>
    /// <param name="scopeExpressionProvider">A provider for providing scoping data for finding duplicate slugs</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>A unique slug</returns>
    Task<string> DeriveSlugFromName(string name, ISlugScopeExpressionProvider<TModel> scopeExpressionProvider, CancellationToken cancellationToken);

    /// <summary>
    /// Derives a slug from a name
    /// </summary>
    /// <param name="name">The name of the object</param>
    /// <param name="scopeExpressionProvider">A provider for providing scoping data for finding duplicate slugs</param>
    /// <param name="maximumLength">The maximum length of the slug</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>A unique slug</returns>
    Task<string> DeriveSlugFromName(string name, ISlugScopeExpressionProvider<TModel> scopeExpressionProvider, int maximumLength, CancellationToken cancellationToken);
}

/// <summary>
/// Provides scope data used when determining the uniqueness of a slug
/// </summary>
public interface ISlugScopeExpressionProvider<TModel>
{
    /// <summary>
    /// Two documents conflict only if both match this expression, so slugs only need to be unique
    /// within it.
    /// </summary>
    Expression<Func<TModel, bool>> GetScopeExpression();
}

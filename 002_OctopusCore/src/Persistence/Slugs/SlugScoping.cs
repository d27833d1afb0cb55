/*
 * Builds scope filters that limit which documents are checked for slug collisions: all documents,
 * those in one space, or those in one project within a space.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Persistence.Slugs;

public static class SlugScoping
{
    public static ISlugScopeExpressionProvider<TModel> ForSystem<TModel>() => new SlugScopeExpressionProvider<TModel>(_ => true);

    public static ISlugScopeExpressionProvider<TModel> ForSpace<TModel>(SpaceId spaceId) where TModel: IMayHaveSpace => new SlugScopeExpressionProvider<TModel>(x=> x.SpaceId == spaceId);

    public static ISlugScopeExpressionProvider<TModel> ForProject<TModel>(SpaceId spaceId, ProjectId projectId) where TModel: IMayHaveSpace, Model.Projects.IHaveProject => new SlugScopeExpressionProvider<TModel>(x=> x.SpaceId == spaceId && x.ProjectId == projectId);

    /// <summary>
    /// Keeping an expression tree rather than a compiled delegate lets SlugProvider apply it to the
    /// store's Query() as part of the query.
    /// </summary>
    private record SlugScopeExpressionProvider<TModel>(Expression<Func<TModel, bool>> Expression) : ISlugScopeExpressionProvider<TModel>
    {
        public Expression<Func<TModel, bool>> GetScopeExpression() => Expression;
    }
}

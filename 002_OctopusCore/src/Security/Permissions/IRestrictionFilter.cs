/*
 * A view filter in two forms. One is an expression built for a principal with a query factory, for
 * use inside queries. The other is a ShouldInclude check on a single model object.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using System;
using System.Linq.Expressions;

namespace Octopus.Core.Security.Permissions
{
    public interface IRestrictionFilter<TModel, in TPrincipal>
        where TModel : class
    {
        Expression<Func<TModel, bool>> CreateExpressionFilterConditionFor(TPrincipal principal, IQueryFactory queryFactory);
        RestrictionResult ShouldInclude(TModel model, TPrincipal principal, IOctopusQueryExecutor queryExecutor);
    }
}

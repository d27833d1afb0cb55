/*
 * Builds a query filter for TModel from a root principal, covering all partitions rather than just
 * one.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using System;
using System.Linq.Expressions;

namespace Octopus.Core.Security.Restrictions
{
    public interface IAllPartitionsFilter<TModel>
    {
        Expression<Func<TModel, bool>> GetFilter(IRootPrincipal principal, IQueryFactory queryFactory);
    }
}

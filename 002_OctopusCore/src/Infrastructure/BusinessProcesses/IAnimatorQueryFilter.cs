/*
 * Builds an expression predicate over business-process entities of type T keyed by TKey, for use
 * in query filtering.
 */
using Octopus.Core.Model;
using Octopus.Data.Model;
using System;
using System.Linq.Expressions;

namespace Octopus.Core.Infrastructure.BusinessProcesses
{
    interface IAnimatorQueryFilter<T, TKey> where T : class, IBusinessProcess, IId<TKey>
    {
        Expression<Func<T, bool>> Create();
    }
}

/*
 * Fallback animator filter for entity types without their own, which only excludes entities whose
 * Id is null.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Infrastructure.BusinessProcesses;

class DefaultAnimatorQueryFilter<T, TKey> : IAnimatorQueryFilter<T, TKey> where T : class, IBusinessProcess, IId<TKey>
{
    public Expression<Func<T, bool>> Create() => entity => entity.Id != null;
}

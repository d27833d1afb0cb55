/*
 * Builds a LINQ predicate expression that limits TModel rows to the given space partitions, so it
 * can be used inside storage queries.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Octopus.Core.Security;

public interface ISpaceFilterQueryProvider
{
    Expression<Func<TModel, bool>> GetExpression<TModel>(ICollection<ISpacePartition> spacePartitions) where TModel : class;
}

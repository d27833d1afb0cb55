using Microsoft.EntityFrameworkCore;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database;

public static partial class OctopusDbSetExtensionMethods
{
    /// <summary>
    /// The rows whose id is one of the given ids, as a query that has not run yet: FindMany adds
    /// the aggregate's split-query behaviour before running it, FindManyAsync runs it as it is. Ids
    /// with no row are simply missing from the result.
    /// </summary>
    static IQueryable<TAggregate> TryGetMany<TAggregate, TKey>(this DbSet<TAggregate> dbSet, IReadOnlyCollection<TKey> ids) where TAggregate : class, IId<TKey>
    {
        return dbSet.Where(aggregate => ids.Contains(aggregate.Id));
    }
}

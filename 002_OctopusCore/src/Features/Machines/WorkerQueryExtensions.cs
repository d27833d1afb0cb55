/*
 * Adds worker pool membership conditions to database queries by matching the stored WorkerPoolIds
 * column with LIKE against a parameter bound through LikePipedParameter. The WorkerPool overload
 * passes on the pool's ID.
 */
using Nevermore;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;

namespace Octopus.Core.Features.Machines
{
    public static class WorkerQueryExtensions
    {
        public static IQueryBuilder<Worker> WhereInPool(this IQueryBuilder<Worker> query, WorkerPool pool)
        {
            return query.WhereInPool(pool.Id);
        }
        
        public static IQueryBuilder<Worker> WhereInPool(this IQueryBuilder<Worker> query, string poolId)
        {
            return query
                .Where("[WorkerPoolIds] LIKE @poolId")
                .LikePipedParameter("poolId", poolId);
        }
    }
}

/*
 * Registers worker task leases as the single document type that refers to a worker. A lease
 * matches when its WorkerId column equals the worker's id.
 */
using Nevermore;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class WorkerRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationship<Worker, WorkerTaskLease>(RelationshipIdentifier.LeasesToWorkers,
                    (worker, query) => query.Where("[WorkerId] = @workerId").Parameter("workerId", worker.Id));
        }
    }
}

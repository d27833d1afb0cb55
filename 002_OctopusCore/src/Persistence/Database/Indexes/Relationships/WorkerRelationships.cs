/*
 * Registers a single link from a worker to its task leases, keeping each lease whose WorkerId
 * equals the worker's Id.
 */
using System.Linq;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class WorkerRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<Worker, WorkerTaskLease>(
                RelationshipIdentifier.LeasesToWorkers,
                (worker, query) => query.Where(lease => lease.WorkerId == worker.Id));
        }
    }
}

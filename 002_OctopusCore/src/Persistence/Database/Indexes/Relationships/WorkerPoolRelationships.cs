/*
 * Registers what refers to a worker pool. Deployment processes, runbook processes and deployment
 * targets go through the related-document table, and workers are matched through their own list of
 * pool ids.
 */
using System.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class WorkerPoolRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Frozen deployment processes are filtered out. The pool argument is unused, so only
            // IsFrozen narrows the rows.
            relationships.AddRelationshipsUsingRelatedDocumentTable<WorkerPool, DeploymentProcess, DeploymentProcessIdentifier>(
                RelationshipIdentifier.DeploymentProcessToWorkerPool,
                (pool, deploymentProcess) => deploymentProcess.Where(dp => !dp.IsFrozen)
            );
            relationships.AddRelationshipsUsingRelatedDocumentTable<WorkerPool, RunbookProcess, RunbookProcessIdentifier>(
                RelationshipIdentifier.RunbookProcessToWorkerPool,
                (pool, query) => query.Where(x => !x.IsFrozen)
            );
            // A worker carries a list of pool ids, so the pool's Id is converted with
            // ToWorkerPoolId before the Contains check against WorkerPoolIds.
            relationships.AddRelationship<WorkerPool, Worker>(RelationshipIdentifier.WorkerToWorkerPool, (pool, query) => query.Where(w => w.WorkerPoolIds.Contains(pool.Id.ToWorkerPoolId())));
            relationships.AddRelationshipsUsingRelatedDocumentTable<WorkerPool, DeploymentTarget, string>(RelationshipIdentifier.DeploymentTargetToWorkerPool);
        }
    }
}

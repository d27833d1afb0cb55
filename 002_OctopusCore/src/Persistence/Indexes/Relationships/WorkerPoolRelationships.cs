/*
 * Registers what refers to a worker pool. Deployment processes and workers are found through LIKE
 * filters on pipe-delimited id columns. Deployment targets are found through the shared
 * related-document table rather than a hand-written filter.
 */
using Nevermore;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class WorkerPoolRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationship<WorkerPool, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToWorkerPool,
                    (pool, query) =>
                        query.Where("[RelatedDocumentIds] LIKE @pool AND [IsFrozen] = 0")
                            .LikePipedParameter("pool", pool.Id))
                .AddRelationship<WorkerPool, Worker>(RelationshipIdentifier.WorkerToWorkerPool,
                    (pool, query) => query.Where("[WorkerpoolIds] LIKE @poolId").LikePipedParameter("poolId", pool.Id))
                .AddRelationshipsUsingRelatedDocumentTable<WorkerPool, DeploymentTarget>(RelationshipIdentifier.DeploymentTargetToWorkerPool);
        }
    }
}

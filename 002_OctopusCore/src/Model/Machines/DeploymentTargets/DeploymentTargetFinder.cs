/*
 * Reads deployment targets through the store's full-table cache inside a transaction, keeps those
 * for which the criteria's IsMatch returns true, and returns them as a list sorted by name. The
 * transaction is disposed once the list is built.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    class DeploymentTargetFinder : IDeploymentTargetFinder
    {
        readonly IOctopusRelationalStore store;

        public DeploymentTargetFinder(IOctopusRelationalStore store)
        {
            this.store = store;
        }

        public List<DeploymentTarget> FindAll(DeploymentTargetCriteria criteria)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, nameof(DeploymentTargetFinder)))
                return store.FullTableCache.Get<DeploymentTarget>(transaction, criteria.IsMatch).OrderBy(m => m.Name).ToList();
        }
    }
}

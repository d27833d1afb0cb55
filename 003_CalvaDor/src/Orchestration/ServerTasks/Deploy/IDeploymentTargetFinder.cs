/*
 * Finds deployment targets that match a DeploymentTargetCriteria. It loads them through a
 * full-table cache inside a unit of work and filters them with the criteria's IsMatch. The matches
 * are returned as a list sorted by name. Only the interface is public; the implementation is
 * internal to the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public interface IDeploymentTargetFinder
    {
        Task<List<DeploymentTarget>> FindAll(DeploymentTargetCriteria criteria, CancellationToken cancellationToken);
    }

    class DeploymentTargetFinder : IDeploymentTargetFinder
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly TagTesterFactory tagTesterFactory;
        readonly IFullTableCache cache;

        public DeploymentTargetFinder(IUnitOfWorkExecutor unitOfWorkExecutor, TagTesterFactory tagTesterFactory, IFullTableCache cache)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.tagTesterFactory = tagTesterFactory;
            this.cache = cache;
        }

        public Task<List<DeploymentTarget>> FindAll(DeploymentTargetCriteria criteria, CancellationToken cancellationToken)
        {
            return unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                // The criteria are passed to the cache as a predicate, and only matching targets
                // are sorted by Name and copied into a new list.
                return (await cache.Get<DeploymentTarget, string>(
                        queryExecutor,
                        ct,
                        deploymentTarget => criteria.IsMatch(deploymentTarget, tagTesterFactory)
                    ))
                    .OrderBy(m => m.Name)
                    .ToList();
            }, cancellationToken, "FindAll");
        }
    }
}

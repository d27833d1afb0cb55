using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model
{
    /// <summary>
    /// Encapsulates the logic of determining available targets based on the inputs of the task's AllPossibleTargets, the
    /// step's role and the step's environment and tenant
    /// </summary>
    public interface IExecutionsDeploymentTargetFinder
    {
        /// <summary>
        /// Returns a list of <see cref="ExecutionsDeploymentTarget"/>s that match the given criteria.
        /// If there are more than <see cref="MaxMatchingTargets"/> matching targets, returns an empty (but non-null) list
        /// instead of the whole set.
        /// </summary>
        Task<List<ExecutionsDeploymentTarget>> FindAll(DeploymentTargetCriteria criteria, CancellationToken cancellationToken);
    }
}

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    /// <summary>
    /// Tells whether a worker pool would lease the built-in worker.
    /// </summary>
    public interface IWouldLeaseBuiltInWorker
    {
        /// <summary>
        /// The pool id may be null.
        /// </summary>
        Task<bool> WouldRunOnBuiltInWorker(
            WorkerPoolId? workerPoolIdOrNull,
            ExecutionsDeploymentTarget? inContextOf,
            CancellationToken cancellationToken);
    }
}

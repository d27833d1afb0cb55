/*
 * Finds the worker that a step for a deployment target runs on and, when that worker came from a
 * pool lease, discharges the lease on disposal. Lease first asks the factory whether a package
 * worker is set for the planned action and target, and uses that worker without any lease.
 * Otherwise it gets the leaser for the action's worker pool, tries a lease and maps the returned
 * worker into an ExecutionsWorker. Disposal gets a leaser from the factory again with the same
 * pool id and target, then discharges using the task log stored by Lease.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.Orchestration.Workers
{
    public class ReleaseWorkersILeased : IReleaseWorkersIfILeaseThem
    {
        string taskId;
        IWorkerLeaserFactory leaserFactory;
        /// <summary>
        /// Null when the overload without a planned action was used, which also makes the requested
        /// pool id null.
        /// </summary>
        PlannedAction? plannedAction;
        ExecutionsDeploymentTarget target;
        WorkerTaskLease? lease;
        /// <summary>
        /// Disposal discharges only when this is true, so the package-worker path and a failed
        /// lease attempt release nothing.
        /// </summary>
        bool iLeasedTheWorker;
        bool released;
        /// <summary>
        /// Stored by Lease because DisposeAsync takes no log but Discharge needs one.
        /// </summary>
        ITaskLog? taskLogFromLease;
        IEndpointService endpointService;

        /// <summary>
        /// Supplies the token for disposal; it is separate from Lease's token and is never
        /// cancelled in this class.
        /// </summary>
        readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        ReleaseWorkersILeased(IWorkerLeaserFactory leaserFactory, IEndpointService endpointService, PlannedAction? plannedAction, string taskId, ExecutionsDeploymentTarget target)
        {
            this.plannedAction = plannedAction;
            this.leaserFactory = leaserFactory;
            this.taskId = taskId;
            this.target = target;
            this.endpointService = endpointService;
        }

        public ExecutionsWorker Worker { get; private set; } = null!;

        /// <summary>
        /// Used when there is no planned action, so leasing asks the factory for a pool with a null
        /// pool id.
        /// </summary>
        public static ReleaseWorkersILeased NewWorkerReleaser(
            IWorkerLeaserFactory leaserFactory,
            IEndpointService endpointService,
            string taskId,
            ExecutionsDeploymentTarget target)
        {
            return new ReleaseWorkersILeased(leaserFactory, endpointService, null, taskId, target);
        }

        public static ReleaseWorkersILeased NewWorkerReleaser(
            IWorkerLeaserFactory leaserFactory,
            IEndpointService endpointService,
            PlannedAction plannedAction,
            string taskId,
            ExecutionsDeploymentTarget target)
        {
            return new ReleaseWorkersILeased(leaserFactory, endpointService, plannedAction, taskId, target);
        }

        public async Task<ReleaseWorkersILeased> Lease(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLogFromLease = taskLog;

            // If the package step has requested a worker, it needs to execute on this worker.
            if (leaserFactory.HasPackageWorkerForTarget(plannedAction, target))
            {
                Worker = leaserFactory.PackageWorkerForTarget(plannedAction, target);
            }
            else
            {
                // plannedAction?.WorkerPoolId passes null when there is no action, leaving the
                // factory to choose the pool from the target.
                var leaser = await leaserFactory.GetLeaserForPool(plannedAction?.WorkerPoolId, target, cancellationToken);
                (lease, var forDeploymentTargetWorker) = await leaser.TryLeaseWorker(taskId, taskLog, cancellationToken);
                Worker = MapFromWorkerToExecutionsWorker.Map(forDeploymentTargetWorker, endpointService);
                // Set only when a lease was taken, so disposal has a non-null lease here.
                iLeasedTheWorker = lease != null;
            }

            return this;
        }

        public void Dispose()
        {
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public async ValueTask DisposeAsync()
        {
            if (!released && iLeasedTheWorker)
            {
                // The leaser is not kept from Lease, so the factory is called again with the same
                // arguments to get one for the discharge.
                var leaser =
                    await leaserFactory.GetLeaserForPool(plannedAction?.WorkerPoolId, target, cancellationTokenSource.Token);
                await leaser.Discharge(lease!.Id, lease.WorkerId!, taskLogFromLease!, cancellationTokenSource.Token);

                released = true;
            }

            GC.SuppressFinalize(this);
        }
    }
}

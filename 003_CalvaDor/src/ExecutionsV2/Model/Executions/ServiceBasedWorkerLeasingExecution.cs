/*
 * Leases a worker for one action and deployment target, and keeps the lease handle so later stages
 * of the execution can read the worker or build a releasing execution from it. StartInternal runs
 * inside a non-resilient outcome wrapper. It first asks the leaser factory whether a package
 * worker applies to the target, then builds a ReleaseWorkersILeased from the factory, endpoint
 * service, action, server task id and target, and awaits its Lease. GetWorkerOrThrow and
 * GetWorkerReleasingExecution read the stored handle, so they rely on StartInternal having
 * finished its lease.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class ServiceBasedWorkerLeasingExecution : BaseWorkerLeasingExecution
    {
        private readonly IWorkerLeaserFactory workerLeaserFactory;

        private readonly IEndpointService endpointService;

        /// <summary>
        /// Null until Lease completes in StartInternal, and stays null if leasing throws or is
        /// cancelled; both getters below read it.
        /// </summary>
        private ReleaseWorkersILeased? selfReleasingWorker;

        public ServiceBasedWorkerLeasingExecution(WorkerLeasingExecutionId id, IWorkerLeaserFactory workerLeaserFactory, IEndpointService endpointService) : base(id)
        {
            this.workerLeaserFactory = workerLeaserFactory;
            this.endpointService = endpointService;
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
        {
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
                async ct =>
                {
                    var package = workerLeaserFactory.PackageWorkerForTarget(dispatcherExecutionProps.ActionCommand.Action,
                        dispatcherExecutionProps.DeploymentTarget);
                    // Set before leasing starts, so it reflects the package check even when the
                    // lease that follows fails.
                    IsUsingPackageWorker = package != null;
                    var leased = await ReleaseWorkersILeased.NewWorkerReleaser(workerLeaserFactory, endpointService,
                            dispatcherExecutionProps.ActionCommand.Action,
                            dispatcherExecutionProps.StepExecutionProps.ServerTaskId.Value,
                            dispatcherExecutionProps.DeploymentTarget)
                        .Lease(dispatcherExecutionProps.TaskLogForActionAndTarget, ct);
                    // Assigned only after Lease returns, so a failed lease leaves no handle behind
                    // to release.
                    selfReleasingWorker = leased;
                },
                executionCancellation.OperationCancellationToken);
        }

        protected override Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            throw new InvalidOperationException("This should not happen! This method should not be called in the V1 Executions pipeline.");
        }

        public override BaseWorkerReleasingExecution GetWorkerReleasingExecution()
        {
            // The null-forgiving operator lets a null handle through when leasing never completed;
            // the releasing execution then treats it as nothing to release and completes.
            return new ServiceBasedWorkerReleasingExecution(new WorkerReleasingExecutionId(), selfReleasingWorker!);
        }

        public override ExecutionsWorker GetWorkerOrThrow()
        {
            // Null both when no lease was stored and when the stored handle carries no worker.
            var worker = selfReleasingWorker?.Worker;
            if (worker == null)
            {
                throw new InvalidOperationException("This should not happen! Worker must not be null at the current stage of the execution.");
            }

            return worker;
        }
    }
}

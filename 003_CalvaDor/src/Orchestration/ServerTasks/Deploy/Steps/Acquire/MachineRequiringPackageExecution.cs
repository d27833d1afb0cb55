/*
 * Decides where one machine's dependency will be acquired: on a machine named directly, on a
 * worker, or on the server. For a lease request, Execute asks the worker leaser for a package
 * worker. If a new lease is needed, it returns a LeaseWorkerSideEffect and stays incomplete;
 * otherwise it records the result at once. Handle takes the later lease event and records the
 * newly leased worker. Both paths meet in AfterAnyWorkerLeasing, which writes into the worker
 * dictionary owned by DependencyActionExecution, sets the flag read through GetResult when no
 * worker is available, and marks the execution complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class MachineRequiringPackageExecution
    {
        /// <summary>
        /// Restores the wrapped machine and the completion flag; Create always starts with the flag
        /// false.
        /// </summary>
        [JsonConstructor]
        MachineRequiringPackageExecution(IMachineRequiringPackage machineRequiringPackage, bool isComplete)
        {
            MachineRequiringPackage = machineRequiringPackage;
            IsComplete = isComplete;
        }

        /// <summary>
        /// Either a WorkerLeaseRequestForMachineRequiringPackage, which needs a worker found or
        /// leased, or a MachineRequiringPackage naming the machine directly; Execute throws for any
        /// other type.
        /// </summary>
        public IMachineRequiringPackage MachineRequiringPackage { get; private set; }

        public bool IsComplete { get; private set; }

        public static MachineRequiringPackageExecution Create(IMachineRequiringPackage machineRequiringPackage)
        {
            return new MachineRequiringPackageExecution(machineRequiringPackage, false);
        }

        public async Task<LeaseWorkerSideEffect?> Execute(
            DependencyRequiredByActionBeforeLeasing drbabl,
            ProcessExecutionId processExecutionId,
            StepExecutionId stepExecutionId,
            ITaskLog taskLog,
            Dictionary<string, MachineRequiringPackage> workersRequiringPackageByWorkerId,
            List<MachineRequiringPackage> machinesRequiringPackages,
            MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeature,
            IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
            CancellationToken cancellationToken)
        {
            if (MachineRequiringPackage is WorkerLeaseRequestForMachineRequiringPackage workerLeaseRequestForMachineRequiringPackage)
            {
                // Asks the leaser for a worker for this action, pool, candidate package ids,
                // target and lease cap. The response may carry a worker (ActionWorker), arguments
                // for a new lease (LeaseWorkerArguments), or neither.
                var workerLeaseResponse = await resilientWorkerLeaserExecutor.GetPackageWorker(
                    drbabl.ActionId,
                    workerLeaseRequestForMachineRequiringPackage.WorkerPoolId,
                    workerLeaseRequestForMachineRequiringPackage.PackagesIdsToConsiderForAcquisition,
                    workerLeaseRequestForMachineRequiringPackage.Target!,
                    workerLeaseRequestForMachineRequiringPackage.WorkerLeaseCap,
                    taskLog,
                    cancellationToken);

                // True only when no worker came back but lease arguments did, meaning a lease must
                // still be requested. For example, a null ActionWorker with arguments present
                // gives true, while a returned worker gives false whatever the arguments.
                var workerWasLeased = workerLeaseResponse.ActionWorker is null && workerLeaseResponse.LeaseWorkerArguments is not null;
                LeaseWorkerSideEffect? workerSideEffect = null;

                if (workerWasLeased)
                {
                    // The task log's correlation id travels with the lease request in the side
                    // effect.
                    var correlationId = taskLog.CorrelationId.ToCorrelationId();

                    workerSideEffect = new LeaseWorkerSideEffect(
                        processExecutionId,
                        workerLeaseResponse.LeaseWorkerArguments!.WorkerPoolId,
                        workerLeaseResponse.LeaseWorkerArguments.WorkerIdsAtLeaseCap,
                        workerLeaseResponse.LeaseWorkerArguments.ServerTaskId,
                        stepExecutionId,
                        workerLeaseResponse.LeaseWorkerArguments.LeaseKey,
                        drbabl.ActionId,
                        workerLeaseRequestForMachineRequiringPackage.Target?.Id.ToMachineId(),
                        correlationId
                    );

                    // Returns before AfterAnyWorkerLeasing, so IsComplete stays false and Handle
                    // finishes this machine when the lease event arrives.
                    return workerSideEffect;
                }

                // Reached only when no new lease is needed, so workerWasLeased is false and the
                // lease details go unchecked. A null ActionWorker here sends the dependency to the
                // server.
                AfterAnyWorkerLeasing(
                    workerWasLeased,
                    workerLeaseResponse.ActionWorker,
                    null,
                    workerLeaseResponse.LeaseWorkerArguments?.WorkerIdsAtLeaseCap.Contains(workerLeaseResponse.ActionWorker?.Id!),
                    workerLeaseResponse.LeaseWorkerArguments?.LeaseKey,
                    resilientWorkerLeaserExecutor,
                    workersRequiringPackageByWorkerId,
                    workerLeaseRequestForMachineRequiringPackage.Identity,
                    drbabl.ActionId,
                    workerLeaseRequestForMachineRequiringPackage.UseTargetAsContext,
                    workerLeaseRequestForMachineRequiringPackage.Target!,
                    taskLog,
                    cancellationToken);

                // Always null at this point, because the lease case has already returned.
                return workerSideEffect;
            }

            if (MachineRequiringPackage is MachineRequiringPackage machineRequiringPackage)
            {
                // Machines named directly go straight into the shared list with no leasing.
                machinesRequiringPackages.Add(machineRequiringPackage);
            }
            else
            {
                throw new ArgumentException("Unexpected type");
            }

            return null;
        }

        public void Handle(
            WorkerLeasedSuccessfullyServiceBusEvent workerLeasedEvent,
            DependencyRequiredByActionBeforeLeasing dependencyRequiredByActionBeforeLeasing,
            ITaskLog taskLog,
            Dictionary<string, MachineRequiringPackage> actionToWorkerMap,
            IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
            List<MachineRequiringPackage> machinesRequiringPackages,
            MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeature,
            CancellationToken cancellationToken)
        {
            // Only a lease-request machine has the target, identity and context setting that the
            // leased worker is paired with.
            if (MachineRequiringPackage is not WorkerLeaseRequestForMachineRequiringPackage workerLeaseRequestForMachineRequiringPackage)
                throw new NotSupportedException("This method is only supported if a worker has been leased");

            var actionId = dependencyRequiredByActionBeforeLeasing.ActionId;
            var target = workerLeaseRequestForMachineRequiringPackage.Target!;
            var useTargetAsContext = workerLeaseRequestForMachineRequiringPackage.UseTargetAsContext;
            var identity = workerLeaseRequestForMachineRequiringPackage.Identity;
            // Builds the worker and its lease from the event, because Execute had no worker to
            // record when it asked for the lease.
            var worker = MapFromWorkerDtoToExecutionsWorker.Map(workerLeasedEvent.WorkerDto);

            var workerLease = new ExecutionsWorkerLease(workerLeasedEvent.WorkerTaskLeaseId, workerLeasedEvent.WorkerPoolId, workerLeasedEvent.WorkerId);

            // Checks whether the leased worker's id is among those the event reports as at their
            // lease cap.
            var isWorkerAtLeaseCap = workerLeasedEvent.WorkerIdsAtLeaseCap.Contains(worker.Id);

            // Passes workerWasLeased as true, so every lease detail is checked before the leaser
            // continues with it.
            AfterAnyWorkerLeasing(
                true,
                worker,
                workerLease,
                isWorkerAtLeaseCap,
                workerLeasedEvent.LeaseKey,
                resilientWorkerLeaserExecutor,
                actionToWorkerMap,
                identity,
                actionId,
                useTargetAsContext,
                target,
                taskLog,
                cancellationToken);
        }

        /// <summary>
        /// Read by DependencyActionExecution after each Execute or Handle; it is false until a call
        /// finds no usable worker.
        /// </summary>
        public bool GetResult()
        {
            return isRequiredOnServer;
        }

        /// <summary>
        /// Defaults to false and is never reset once set to true.
        /// </summary>
        bool isRequiredOnServer;

        void AfterAnyWorkerLeasing(
            bool workerWasLeased,
            ExecutionsWorker? worker,
            ExecutionsWorkerLease? workerLease,
            bool? isWorkerAtLeaseCap,
            LeaseKey? leaseKey,
            IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
            Dictionary<string, MachineRequiringPackage> workersRequiringPackageByWorkerId,
            DependencyIdentity identity,
            string actionId,
            bool useTargetAsContext,
            ExecutionsDeploymentTarget target,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // A fresh lease must arrive with the worker, the lease, the cap flag and the lease
            // key; any missing one throws before the leaser is called.
            if (workerWasLeased)
            {
                if (worker == null)
                {
                    throw new InvalidOperationException("If worker was leased it must be passed to this method.");
                }

                if (workerLease == null)
                {
                    throw new InvalidOperationException("If worker was leased the lease must be passed to this method.");
                }

                if (isWorkerAtLeaseCap == null)
                {
                    throw new InvalidOperationException("If worker was leased then isWorkerAtLeaseCap must be passed to this method.");
                }

                if (leaseKey == null)
                {
                    throw new InvalidOperationException("If worker was leased then Lease Key must be passed to this method.");
                }

                // The worker returned by the leaser replaces the leased one for the steps below,
                // and a null return sends the dependency to the server.
                worker = resilientWorkerLeaserExecutor.ContinueToGetOrLeasePackageWorker(worker, workerLease, isWorkerAtLeaseCap.Value, leaseKey, actionId, target, cancellationToken);
            }

            // With no worker, the package must be acquired on the server instead.
            if (worker == null)
            {
                isRequiredOnServer = true;
            }
            else
            {
                // A worker whose endpoint acquires container dependencies itself gets nothing
                // recorded for container packages, and the log notes that acquisition is deferred
                // to execution time.
                if (worker.Endpoint.AcquiresContainerDependencies && identity is ContainerPackageIdentity)
                {
                    taskLog.Verbose($"Package {identity.Id} will not be acquired now; the selected worker '{worker.Name}' is configured to acquire it at execution time");
                }
                else
                {
                    // Keyed by worker id, so a second target served by the same worker adds to the
                    // existing entry instead of creating another.
                    var workerMachineRequiringPackage = workersRequiringPackageByWorkerId.GetOrAdd(worker.Id, _ => new MachineRequiringPackage(worker));
                    // With target context enabled, this records which target the worker acquires
                    // for; repeated calls for the same worker accumulate targets.
                    if (useTargetAsContext && target != null) workerMachineRequiringPackage.InContextOf.Add(target);
                }
            }

            // Reached on every path through this method, including the server and deferred
            // container cases.
            IsComplete = true;
        }
    }
}

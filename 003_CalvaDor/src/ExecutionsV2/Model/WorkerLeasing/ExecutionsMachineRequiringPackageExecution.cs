/*
 * Works out which machine must receive a package for one dependency, leasing a worker first when
 * the wrapped request asks for one. Execute handles the first attempt: a plain machine entry is
 * returned at once, while a lease request asks the worker leaser for a worker and, if none comes
 * back, starts a lease through the package leasing executor. Handle picks up the same flow when a
 * lease-succeeded event arrives. Both paths end in AfterAnyWorkerLeasing, which keeps any lease
 * going, picks the worker, the server or deferred acquisition, and sets the IsComplete and
 * IsRequiredOnServer state that the returned results copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsMachineRequiringPackageExecution
    {
        ExecutionsMachineRequiringPackageExecution()
        {
        }

        public ExecutionsMachineRequiringPackageExecution(
            ExecutionsMachineRequiringPackageExecutionId id,
            IMachineRequiringPackage machineRequiringPackage,
            bool isComplete,
            bool isRequiredOnServer)
        {
            Id = id;
            MachineRequiringPackage = machineRequiringPackage;
            IsComplete = isComplete;
            IsRequiredOnServer = isRequiredOnServer;
        }

        public ExecutionsMachineRequiringPackageExecutionId Id { get; set; }
        /// <summary>
        /// Either a plain MachineRequiringPackage, which Execute returns unchanged, or a worker
        /// lease request wrapper; any other implementation makes Execute fail and Handle reject the
        /// call.
        /// </summary>
        public IMachineRequiringPackage? MachineRequiringPackage { get; private set; }
        /// <summary>
        /// Set to true only by AfterAnyWorkerLeasing once a destination is chosen; it stays false
        /// on every failure path and while a lease is still in progress.
        /// </summary>
        public bool IsComplete { get; private set; }
        /// <summary>
        /// Becomes true when the lease step ends with no worker, meaning the package is acquired on
        /// the server instead; every result copies its current value.
        /// </summary>
        public bool IsRequiredOnServer { get; private set; }

        public static ExecutionsMachineRequiringPackageExecution Create(IMachineRequiringPackage machineRequiringPackage)
        {
            // A new entry starts with a fresh id, is not complete and is not yet required on the
            // server.
            return new ExecutionsMachineRequiringPackageExecution(new(), machineRequiringPackage, false, false);
        }

        /// <summary>
        /// A plain machine comes back in the third result slot, and a chosen worker comes back in
        /// the fourth (worker) slot; a lease that errors or is not yet complete returns its own
        /// outcome unchanged.
        /// </summary>
        public async Task<ExecutionsMachineRequiringPackageExecutionResult> Execute(ExecutionsDependencyRequiredByActionBeforeLeasing drbabl, ProcessExecutionId processExecutionId,
            StepExecutionId stepExecutionId, ITaskLog taskLog, List<MachineRequiringPackage> workersRequiringPackages, List<MachineRequiringPackage> machinesRequiringPackages,
            IWorkerLeaserExecutor workerLeaserExecutor, ExecutionsDependencyActionExecutionId executionsDependencyActionExecutionId, IPackageWorkerLeasingExecutor packageWorkerLeasingExecutor,
            CancellationToken cancellationToken)
        {
            /*
             * If this was not wrapped in a WorkerLeaseRequest we can return it
             */
            if (MachineRequiringPackage is not ExecutionsWorkerLeaseRequestForMachineRequiringPackage workerCommandToExecute)
            {
                if (MachineRequiringPackage is MachineRequiringPackage machineRequiringPackage)
                {
                    return new ExecutionsMachineRequiringPackageExecutionResult(ExecutionOutcome.Complete(), IsRequiredOnServer, machineRequiringPackage);
                }

                // Any other IMachineRequiringPackage implementation is reported as a failed
                // outcome rather than thrown.
                return new ExecutionsMachineRequiringPackageExecutionResult(ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError("Unexpected type")),
                    IsRequiredOnServer);
            }

            var (worker, leaseWorkerArguments) = await workerLeaserExecutor.GetPackageWorker(
                drbabl.ActionId,
                workerCommandToExecute.WorkerPoolId,
                workerCommandToExecute.PackagesIdsToConsiderForAcquisition.Select(id =>
                        MapFromExecutionsPackageIdentityToPackageIdentity.Map(id))
                    .ToList(),
                workerCommandToExecute.Target,
                workerCommandToExecute.WorkerLeaseCap,
                taskLog,
                cancellationToken);
            // A lease is needed only when the leaser returned no worker but did return lease
            // arguments; when it returns neither, the flow goes on with a null worker and falls
            // back to the server.
            var workerWasLeased = worker == null && leaseWorkerArguments != null;
            PackageWorkerLeasingResult? leaseResult = null;
            if (workerWasLeased)
            {
                leaseResult = await packageWorkerLeasingExecutor.Execute(
                    processExecutionId,
                    leaseWorkerArguments!.WorkerPoolId,
                    leaseWorkerArguments.WorkerIdsAtLeaseCap,
                    leaseWorkerArguments.ServerTaskId,
                    stepExecutionId,
                    leaseWorkerArguments.LeaseKey,
                    drbabl.ActionId,
                    workerCommandToExecute.Target?.Id.ToMachineId(),
                    taskLog.CorrelationId.ToCorrelationId(),
                    executionsDependencyActionExecutionId,
                    Id,
                    taskLog,
                    cancellationToken);

                // An error, or an outcome that is not yet complete such as a pending lease, stops
                // here without touching IsComplete or IsRequiredOnServer.
                if (leaseResult.ExecutionOutcome.HasError || !leaseResult.ExecutionOutcome.IsComplete)
                {
                    return new ExecutionsMachineRequiringPackageExecutionResult(leaseResult.ExecutionOutcome, IsRequiredOnServer);
                }

                worker = leaseResult.Worker;
            }

            // With no lease arguments the cap flag is null, but AfterAnyWorkerLeasing checks it
            // only on the leased path, where the arguments are always present.
            var result = AfterAnyWorkerLeasing(
                workerWasLeased,
                worker,
                leaseResult?.Lease,
                leaseWorkerArguments?.WorkerIdsAtLeaseCap.Contains(worker?.Id),
                leaseWorkerArguments?.LeaseKey,
                workerLeaserExecutor,
                workerCommandToExecute.Identity,
                drbabl.ActionId,
                workerCommandToExecute.UseTargetAsContext,
                workerCommandToExecute.Target,
                taskLog,
                cancellationToken);

            if (result.ExecutionOutcome.HasError)
            {
                return new ExecutionsMachineRequiringPackageExecutionResult(result.ExecutionOutcome, IsRequiredOnServer);
            }

            // IsRequiredOnServer is read after AfterAnyWorkerLeasing has run, so a null worker is
            // reported as server-side; the worker entry, which may be null, goes in the
            // WorkerRequiringPackage slot.
            return new ExecutionsMachineRequiringPackageExecutionResult(ExecutionOutcome.Complete(), IsRequiredOnServer, null, result.MachineRequiringPackage);
        }

        /// <summary>
        /// Shared tail of Execute and Handle. For example, a worker whose endpoint acquires
        /// container dependencies, paired with a container package identity, gives a complete
        /// outcome with no machine entry and IsRequiredOnServer left false, so nothing is acquired
        /// in advance.
        /// </summary>
        ExecutionsWorkersRequiringPackageExecutionResult AfterAnyWorkerLeasing(
            bool workerWasLeased,
            ExecutionsWorker? worker,
            ExecutionsWorkerLease? workerLease,
            bool? isWorkerAtLeaseCap,
            LeaseKey? leaseKey,
            IWorkerLeaserExecutor workerLeaserExecutor,
            ExecutionsDependencyIdentity identity,
            string actionId,
            bool useTargetAsContext,
            ExecutionsDeploymentTarget? target,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            MachineRequiringPackage? machineRequiringPackage = null;

            /*
             * If the worker was leased, we need to keep the lease going
             */
            if (workerWasLeased)
            {
                // On the leased path all four lease values are required; the first one that is
                // missing gives a failed outcome and leaves IsComplete false.
                if (worker == null)
                {
                    return new ExecutionsWorkersRequiringPackageExecutionResult(
                        ExecutionOutcome.Failed(
                            KnownExecutionError.Create(new InvalidOperationException("If worker was leased it must be passed to this method."))),
                        machineRequiringPackage);
                }

                if (workerLease == null)
                {
                    return new ExecutionsWorkersRequiringPackageExecutionResult(
                        ExecutionOutcome.Failed(
                            KnownExecutionError.Create(new InvalidOperationException("If worker was leased the lease must be passed to this method."))),
                        machineRequiringPackage);
                }

                if (isWorkerAtLeaseCap == null)
                {
                    return new ExecutionsWorkersRequiringPackageExecutionResult(
                        ExecutionOutcome.Failed(
                            KnownExecutionError.Create(new InvalidOperationException("If worker was leased then isWorkerAtLeaseCap must be passed to this method."))),
                        machineRequiringPackage);
                }

                if (leaseKey == null)
                {
                    return new ExecutionsWorkersRequiringPackageExecutionResult(
                        ExecutionOutcome.Failed(
                            KnownExecutionError.Create(new InvalidOperationException("If worker was leased then Lease Key must be passed to this method."))),
                        machineRequiringPackage);
                }

                // Keeps the lease going with the worker's cap status and lease key before the
                // package destination is decided.
                workerLeaserExecutor.ContinueToGetOrLeasePackageWorker(
                    worker,
                    workerLease,
                    isWorkerAtLeaseCap!.Value,
                    leaseKey,
                    actionId,
                    target,
                    cancellationToken);
            }

            // A null worker can only reach this point on the non-leased path, because the leased
            // path returned early above; the package then goes to the server.
            if (worker is null)
            {
                IsRequiredOnServer = true;
            }
            else if (worker.Endpoint.AcquiresContainerDependencies && identity is ExecutionsContainerPackageIdentity)
            {
                // When the selected worker is configured to acquire container images at execution time, skip server-side
                // pre-acquisition.
                taskLog.Verbose(
                    $"Package {identity.Id} will not be acquired now; the selected worker '{worker.Name}' is configured to acquire it at execution time");
            }
            else
            {
                // The worker becomes the package destination; when UseTargetAsContext is set, the
                // deployment target is attached as its context.
                machineRequiringPackage = new MachineRequiringPackage(worker);
                if (useTargetAsContext && target is not null)
                {
                    machineRequiringPackage.InContextOf.Add(target);
                }
            }

            // All three branches reach this line, so the entry is complete whether the package
            // goes to a worker, goes to the server, or is deferred.
            IsComplete = true;
            return new ExecutionsWorkersRequiringPackageExecutionResult(ExecutionOutcome.Complete(), machineRequiringPackage);
        }

        /// <summary>
        /// Resumes a lease request when a lease-succeeded event arrives, rebuilding the worker and
        /// lease from the event instead of calling the leaser again; an entry that is not a lease
        /// request gets a failed outcome.
        /// </summary>
        public ExecutionsMachineRequiringPackageExecutionResult Handle(
            PackageWorkerLeasedSuccessfullyServiceBusEvent packageWorkerLeasedEvent,
            ExecutionsDependencyRequiredByActionBeforeLeasing dependencyRequiredByActionBeforeLeasing,
            ITaskLog taskLog,
            IWorkerLeaserExecutor workerLeaserExecutor,
            List<MachineRequiringPackage> machinesRequiringPackages,
            CancellationToken cancellationToken)
        {
            var machineRequiringPackage = MachineRequiringPackage as ExecutionsWorkerLeaseRequestForMachineRequiringPackage;
            if (machineRequiringPackage is null)
            {
                return new ExecutionsMachineRequiringPackageExecutionResult(
                    ExecutionOutcome.Failed(KnownExecutionError.Create(new NotSupportedException("This method is only supported if a worker has been leased"))),
                    IsRequiredOnServer);
            }

            var actionId = dependencyRequiredByActionBeforeLeasing.ActionId;
            var target = machineRequiringPackage.Target;
            var useTargetAsContext = machineRequiringPackage.UseTargetAsContext;
            var executionsPackageIdentity = machineRequiringPackage.Identity;
            var workerFromDto = MapFromWorkerDtoToExecutionsWorker.Map(packageWorkerLeasedEvent.WorkerDto);
            var executionsWorkerLease = new ExecutionsWorkerLease(
                packageWorkerLeasedEvent.WorkerTaskLeaseId,
                packageWorkerLeasedEvent.WorkerPoolId,
                packageWorkerLeasedEvent.WorkerId
            );
            // The cap flag is true when the leased worker's id is in the event's list of worker
            // ids at the lease cap.
            var isWorkerAtLeaseCap = packageWorkerLeasedEvent.WorkerIdsAtLeaseCap.Contains(workerFromDto.Id);
            var result = this.AfterAnyWorkerLeasing(
                true,
                workerFromDto,
                executionsWorkerLease,
                isWorkerAtLeaseCap,
                packageWorkerLeasedEvent.LeaseKey,
                workerLeaserExecutor,
                executionsPackageIdentity,
                actionId,
                useTargetAsContext,
                target,
                taskLog,
                cancellationToken);

            if (result.ExecutionOutcome.HasError)
            {
                return new ExecutionsMachineRequiringPackageExecutionResult(result.ExecutionOutcome, IsRequiredOnServer);
            }

            // Unlike Execute, this passes the outcome from AfterAnyWorkerLeasing straight through;
            // that outcome is Complete whenever no error was returned.
            return new ExecutionsMachineRequiringPackageExecutionResult(result.ExecutionOutcome, IsRequiredOnServer, null, result.MachineRequiringPackage);
        }
    }
}

/*
 * Carries one machine-or-worker package requirement through worker leasing and records whether the
 * package ended up needed on the server. ExecuteFrozen appends a fixed machine to a shared list,
 * or it asks the worker leaser for a package worker. When a lease must first be taken,
 * ExecuteFrozen returns a LeasePackageWorkerSideEffect and stops, and HandleFrozen resumes from
 * the lease-succeeded event. Both the direct-worker path and HandleFrozen end in
 * AfterAnyWorkerLeasing. That method groups workers in a shared dictionary keyed by worker Id,
 * sets IsComplete and may set the flag that GetResult returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class MachineRequiringPackageExecutionFrozen {
    /// <summary>
    /// Only AfterAnyWorkerLeasing sets this, and only when no worker is available. It is a private
    /// field with no attribute, so it is not part of the Newtonsoft.Json form and holds only work
    /// done on this instance.
    /// </summary>
    bool isRequiredOnServer;

    /// <summary>
    /// Lets Newtonsoft.Json restore the two properties, whose setters are private, by matching
    /// parameter names on deserialization.
    /// </summary>
    [JsonConstructor]
    MachineRequiringPackageExecutionFrozen(IMachineRequiringPackage machineRequiringPackage, bool isComplete) {
        MachineRequiringPackage = machineRequiringPackage;
        IsComplete = isComplete;
    }

    public IMachineRequiringPackage MachineRequiringPackage { get; private set; }
    public bool IsComplete { get; private set; }

    /// <summary>
    /// A new instance always starts incomplete.
    /// </summary>
    public static MachineRequiringPackageExecutionFrozen Create(IMachineRequiringPackage machineRequiringPackage) =>
        new(machineRequiringPackage, false);

    public async Task<LeasePackageWorkerSideEffect> ExecuteFrozen(DependencyRequiredByActionBeforeLeasing drbabl,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        ITaskLog taskLog,
        Dictionary<string, MachineRequiringPackage> workersRequiringPackageByWorkerId,
        List<MachineRequiringPackage> machinesRequiringPackages,
        IWorkerLeaserExecutor workerLeaserExecutor,
        CancellationToken cancellationToken) {
        var machineRequiringPackage = this.MachineRequiringPackage;
        // Only a worker lease request goes to the worker leaser. A plain MachineRequiringPackage
        // is already a known destination, so it is just appended to machinesRequiringPackages.
        if (machineRequiringPackage is ExecutionsWorkerLeaseRequestForMachineRequiringPackage eWLRFMRP) {
            var result = await workerLeaserExecutor.GetPackageWorker(drbabl.ActionId,
                eWLRFMRP.WorkerPoolId,
                eWLRFMRP.PackagesIdsToConsiderForAcquisition.Select(MapFromExecutionsPackageIdentityToPackageIdentity.Map).ToList(),
                eWLRFMRP.Target,
                eWLRFMRP.WorkerLeaseCap,
                taskLog,
                cancellationToken);
        
            var (worker, leaseArguments) = result;
            // A null worker with lease arguments means a lease still has to be taken. The method
            // then returns a side effect, IsComplete stays false, and HandleFrozen finishes the
            // work. A null worker with null lease arguments falls through and marks the package as
            // required on the server.
            var workerWasLeased = worker == null && leaseArguments != null;
            if (workerWasLeased) {
                return new LeasePackageWorkerSideEffect(processExecutionId,
                    leaseArguments!.WorkerPoolId,
                    leaseArguments.WorkerIdsAtLeaseCap,
                    leaseArguments.ServerTaskId,
                    stepExecutionId,
                    leaseArguments.LeaseKey,
                    drbabl.ActionId,
                    eWLRFMRP.Target?.Id.ToMachineId(),
                    taskLog.CorrelationId.ToCorrelationId(),
                    new ExecutionsDependencyActionExecutionId(),
                    new ExecutionsMachineRequiringPackageExecutionId());
            }
            var isWorkerAtLeaseCap = leaseArguments?.WorkerIdsAtLeaseCap.Contains(worker?.Id);
            // Reached only when workerWasLeased is false, because the true case returned above.
            // The lease checks in AfterAnyWorkerLeasing are therefore skipped, and a null lease is
            // allowed.
            AfterAnyWorkerLeasing(workerWasLeased,
                worker,
                null,
                isWorkerAtLeaseCap,
                leaseArguments?.LeaseKey,
                workerLeaserExecutor,
                workersRequiringPackageByWorkerId,
                MapFromExecutionsDependencyIdentityToDependencyIdentity.Map(eWLRFMRP.Identity),
                drbabl.ActionId,
                eWLRFMRP.UseTargetAsContext,
                eWLRFMRP.Target,
                taskLog,
                cancellationToken);
        } else switch (machineRequiringPackage) {
            case MachineRequiringPackage mrp:
                machinesRequiringPackages.Add(mrp);
                break;
            default:
                throw new System.ArgumentException("Unexpected type");
        }

        return null;
    }
    
    public void HandleFrozen(PackageWorkerLeasedSuccessfullyServiceBusEvent packageWorkerLeasedEvent,
                       DependencyRequiredByActionBeforeLeasing dependencyRequiredByActionBeforeLeasing,
                       ITaskLog taskLog,
                       Dictionary<string, MachineRequiringPackage> actionToWorkerMap,
                       IWorkerLeaserExecutor workerLeaserExecutor,
                       List<MachineRequiringPackage> machinesRequiringPackages,
                       CancellationToken cancellationToken)
    {
        // Only a worker lease request can have a leased worker, so any other wrapped type is
        // rejected before the event is read.
        if (MachineRequiringPackage is not ExecutionsWorkerLeaseRequestForMachineRequiringPackage frozenWorkerMRP)
        {
            throw new System.NotSupportedException("This method is only supported if a worker has been leased");
        }

        var actionId = dependencyRequiredByActionBeforeLeasing.ActionId;
        var target = frozenWorkerMRP.Target;
        bool useTargetAsContext = frozenWorkerMRP.UseTargetAsContext;
        var identity = MapFromExecutionsDependencyIdentityToDependencyIdentity.Map(frozenWorkerMRP.Identity);
        var worker = MapFromWorkerDtoToExecutionsWorker.Map(packageWorkerLeasedEvent.WorkerDto);
        var workerLease = new ExecutionsWorkerLease(packageWorkerLeasedEvent.WorkerTaskLeaseId, packageWorkerLeasedEvent.WorkerPoolId, packageWorkerLeasedEvent.WorkerId);
        // The cap flag comes from the event's list of worker Ids at the lease cap, not from a new
        // query to the leaser.
        var isWorkerAtLeaseCap = packageWorkerLeasedEvent.WorkerIdsAtLeaseCap.Contains(worker.Id);
    
        // Passing true makes the leaser continue with the leased worker before that worker is
        // grouped.
        AfterAnyWorkerLeasing(true,
            worker,
            workerLease,
            isWorkerAtLeaseCap,
            packageWorkerLeasedEvent.LeaseKey,
            workerLeaserExecutor,
            actionToWorkerMap,
            identity,
            actionId,
            useTargetAsContext,
            target,
            taskLog,
            cancellationToken);
    }

    public bool GetResult() => isRequiredOnServer;

    void AfterAnyWorkerLeasing(bool workerWasLeased, ExecutionsWorker? worker, ExecutionsWorkerLease? workerLease, bool? isWorkerAtLeaseCap, LeaseKey? leaseKey, IWorkerLeaserExecutor workerLeaserExecutor, Dictionary<string, MachineRequiringPackage> workersRequiringPackageByWorkerId, DependencyIdentity identity, string actionId, bool useTargetAsContext, ExecutionsDeploymentTarget? target, ITaskLog taskLog, CancellationToken cancellationToken) {
        if (workerWasLeased) {
            // A leased worker must arrive with its worker, lease, cap flag and lease key. Any one
            // of them being null throws before the leaser is called.
            if (worker == null) throw new System.InvalidOperationException("If worker was leased it must be passed to this method.");
            if (workerLease == null) throw new System.InvalidOperationException("If worker was leased the lease must be passed to this method.");
            if (isWorkerAtLeaseCap == null) throw new System.InvalidOperationException("If worker was leased then isWorkerAtLeaseCap must be passed to this method.");
            if (leaseKey == null) throw new System.InvalidOperationException("If worker was leased then Lease Key must be passed to this method.");
            workerLeaserExecutor.ContinueToGetOrLeasePackageWorker(worker, workerLease, (bool)isWorkerAtLeaseCap, leaseKey, actionId, target, cancellationToken);
        }

        // No worker means the package has to be acquired on the server, and GetResult then reports
        // true.
        if (worker == null) {
            isRequiredOnServer = true;
        }
        else if (worker.Endpoint.AcquiresContainerDependencies && identity is ContainerPackageIdentity) {
            taskLog.Verbose($"Package {identity.Id} will not be acquired now; the selected worker '{worker.Name}' is configured to acquire it at execution time");
        }
        else {
            // GetOrAdd keyed on worker Id makes every package and action that lands on the same
            // worker share one MachineRequiringPackage. For example, two actions on worker W1 give
            // one entry, and with useTargetAsContext each action adds its non-null target to
            // InContextOf.
            var machineRequiringPackage = workersRequiringPackageByWorkerId.GetOrAdd(worker.Id, (_) => new MachineRequiringPackage(worker));
            if (useTargetAsContext) {
                if (target != null) machineRequiringPackage.InContextOf.Add(target);
            }
        }
        // Set on all three branches, including the skipped container package.
        IsComplete = true;
    }
}

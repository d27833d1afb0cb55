/*
 * Runs, in steps that can pause and resume, the acquisition of one dependency for one action
 * across the machines that need it. Each per-machine execution can ask for a worker lease. Execute
 * then returns that lease request and stops, and Handle later feeds the lease event back and
 * resumes. State lives in JSON-restorable properties, so it can be stored between the pause and
 * the resume. Once every per-machine execution is complete, the collected machines and the server
 * flag are turned into a DependencyRequiredByAction that matches the before-leasing subtype.
 * GetResult may be called only after that.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class DependencyActionExecutionFrozen
{
    /// <summary>
    /// Stays null until Execute finishes. It also stays null after completion when a package is
    /// needed neither on the server nor on any machine.
    /// </summary>
    public DependencyRequiredByAction Result { get; private set; }

    /// <summary>
    /// Json.NET matches these parameter names to the properties to restore saved state, including
    /// progress partway through a lease.
    /// </summary>
    [JsonConstructor]
    DependencyActionExecutionFrozen(
        bool isComplete,
        bool isRequiredOnServer,
        DependencyRequiredByActionBeforeLeasing dependencyRequiredByActionBeforeLeasing,
        List<MachineRequiringPackageExecutionFrozen> machineRequiringPackageExecutions,
        List<MachineRequiringPackage> machinesRequiringPackage,
        Dictionary<string, MachineRequiringPackage> workersRequiringPackageByWorkerId,
        DependencyRequiredByAction result)
    {
        IsComplete = isComplete;
        IsRequiredOnServer = isRequiredOnServer;
        DependencyRequiredByActionBeforeLeasing = dependencyRequiredByActionBeforeLeasing;
        MachineRequiringPackageExecutions = machineRequiringPackageExecutions;
        MachinesRequiringPackage = machinesRequiringPackage;
        WorkersRequiringPackageByWorkerId = workersRequiringPackageByWorkerId;
        Result = result;
    }


    public bool IsComplete { get; private set; }
    /// <summary>
    /// Built up with OR across per-machine results, so a single machine needing the server copy
    /// sets it. Nothing here clears it.
    /// </summary>
    public bool IsRequiredOnServer { get; private set; }

    public DependencyRequiredByActionBeforeLeasing
        DependencyRequiredByActionBeforeLeasing { get; private set; }

    public List<MachineRequiringPackageExecutionFrozen> MachineRequiringPackageExecutions { get; private set; }
    /// <summary>
    /// Shared with every per-machine execution, which adds machines to it. Together with the worker
    /// map below, it forms the machine list of the result.
    /// </summary>
    public List<MachineRequiringPackage> MachinesRequiringPackage { get; private set; }
    /// <summary>
    /// Keyed by worker id, so the map holds at most one MachineRequiringPackage per worker.
    /// </summary>
    public Dictionary<string, MachineRequiringPackage> WorkersRequiringPackageByWorkerId { get; private set; }

    /// <summary>
    /// Makes one per-machine execution for each machine in RequiredOnMachines. Everything else
    /// starts empty, false or null, ready for the first Execute call.
    /// </summary>
    public static DependencyActionExecutionFrozen Create(DependencyRequiredByActionBeforeLeasing beforeLeasing)
    {
        var machineRequiringPackageExecutions = beforeLeasing.RequiredOnMachines
                                                             .Select(MachineRequiringPackageExecutionFrozen.Create)
                                                             .ToList();

        return new DependencyActionExecutionFrozen(
            false,
            false,
            beforeLeasing,
            machineRequiringPackageExecutions,
            new List<MachineRequiringPackage>(),
            new Dictionary<string, MachineRequiringPackage>(),
            null);
    }

    public async Task<LeasePackageWorkerSideEffect?> Execute(
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        IWorkerLeaserExecutor workerLeaserExecutor,
        CancellationToken cancellationToken)
    {
        // Complete executions are skipped, so a second call after Handle resumes at the first
        // unfinished machine instead of redoing earlier ones.
        foreach (var machineRequiringPackageExecution in MachineRequiringPackageExecutions.Where(mrpe => !mrpe.IsComplete))
        {
            var sideEffect = await machineRequiringPackageExecution.ExecuteFrozen(DependencyRequiredByActionBeforeLeasing, processExecutionId, stepExecutionId,
                taskLog, WorkersRequiringPackageByWorkerId, MachinesRequiringPackage,
                workerLeaserExecutor,
                cancellationToken);
            // A non-null side effect is a lease request. Execute returns it at once, with
            // IsComplete still false and later machines not yet run, until Handle brings back the
            // lease event.
            if (sideEffect is not null)
            {
                return sideEffect;
            }

            IsRequiredOnServer |= machineRequiringPackageExecution.GetResult();
        }

        // Leased workers come first in the combined list, followed by the other machines.
        var machines = WorkersRequiringPackageByWorkerId.Values.ToList().Concat(MachinesRequiringPackage).ToList();

        if (DependencyRequiredByActionBeforeLeasing is PackageRequiredByActionBeforeLeasing pkg)
        {
            // Download on deployment target needs at least one machine plus the package's
            // MightDownloadToMachines. With zero machines it is false whatever that flag says.
            var downloadOnDeploymentTarget = machines.Any() && pkg.MightDownloadToMachines;
            // No server need and no machines: marked complete with Result left null, so GetResult
            // returns null here.
            if (!IsRequiredOnServer && !machines.Any())
            {
                IsComplete = true;
                return null;
            }

            var requiredByAction = new PackageRequiredByAction(
                pkg.ActionPackageReference,
                pkg.PackageIdentity,
                downloadOnDeploymentTarget,
                IsRequiredOnServer,
                pkg.IsRawScripting,
                machines);
            Result = requiredByAction;
        }
        else if (DependencyRequiredByActionBeforeLeasing is NoPackageRequiredByActionBeforeLeasing zeroPkg)
        {
            // A no-package dependency always yields a result with both flags false and an empty
            // machine list. Any machines or server flag collected above are ignored.
            var requiredByAction = new PackageRequiredByAction(
                zeroPkg.ActionPackageReference,
                zeroPkg.Identifier,
                false,
                false,
                zeroPkg.IsRawScripting,
                Array.Empty<MachineRequiringPackage>());

            Result = requiredByAction;
        }
        else if (DependencyRequiredByActionBeforeLeasing is GitResourceRequiredByActionBeforeLeasing gitResource)
        {
            // Git results never download on the deployment target, since the subclass fixes that
            // flag to false.
            var requiredByAction = new GitResourceRequiredByAction(
                gitResource.ActionPackageReference,
                gitResource.Identifier,
                IsRequiredOnServer,
                machines);

            Result = requiredByAction;
        }
        else
        {
            // Any other before-leasing subtype stops execution here, leaving IsComplete false.
            throw new ArgumentException("Unexpected type");
        }

        IsComplete = true;
        return null;
    }

    /// <summary>
    /// Applies a lease event to the first incomplete per-machine execution. That is the one whose
    /// side effect paused Execute. First throws if none is left incomplete. After merging that
    /// machine's server flag, it re-enters Execute with the ids carried by the event. That can
    /// return another lease request or finish the dependency.
    /// </summary>
    public async Task<LeasePackageWorkerSideEffect?> Handle(
        PackageWorkerLeasedSuccessfullyServiceBusEvent packageWorkerLeasedEvent,
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        IWorkerLeaserExecutor workerLeaserExecutor,
        CancellationToken cancellationToken)
    {
        var notComplete = MachineRequiringPackageExecutions.First(mrpe => !mrpe.IsComplete);

        notComplete.HandleFrozen(packageWorkerLeasedEvent, DependencyRequiredByActionBeforeLeasing, taskLog,
            WorkersRequiringPackageByWorkerId, workerLeaserExecutor, MachinesRequiringPackage,
            cancellationToken);

        IsRequiredOnServer |= notComplete.GetResult();

        return await Execute(taskLog, packageWorkerLeasedEvent.ProcessExecutionId, packageWorkerLeasedEvent.StepExecutionId, workerLeaserExecutor, cancellationToken);
    }

    /// <summary>
    /// Throws InvalidOperationException while execution is still pending.
    /// </summary>
    public DependencyRequiredByAction GetResult()
    {
        if (!IsComplete)
        {
            throw new InvalidOperationException("Cannot get result unti execution has completed.");
        }

        return Result;
    }
}

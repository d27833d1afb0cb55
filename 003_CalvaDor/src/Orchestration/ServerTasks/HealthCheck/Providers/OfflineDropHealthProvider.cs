/*
 * Health-checks offline drop deployment targets and records the outcome on the machine. Both
 * public entry points call PerformHealthCheckAndSaveResult. It maps the endpoint to the executions
 * model. A feature toggle then picks either the current factory, whose batch is probed by
 * CheckHealth here, or the FROZEN_ factory, whose batch checks itself. CreateResult turns success
 * or any thrown exception into a MachineHealthSummary. That summary is saved through the machine
 * updater, with this object passed as the entity updater, and then returned.
 */
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Threading;
using Octopus.Core.Properties;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class OfflineDropHealthProvider : IMachineHealthProvider, IMachineEntityUpdater
{
    // ReSharper disable NotAccessedField.Local
#pragma warning disable CA1823, IDE0052
    readonly OfflineDropTargetFactory offlineDropTargetFactory;
    /// <summary>
    /// Used in place of offlineDropTargetFactory when the common offline drop toggle is off; its
    /// batch runs its own CheckHealth.
    /// </summary>
    readonly FROZEN_OfflineDropTargetFactory FROZEN_offlineDropTargetFactory;
    readonly IMachineUpdater machineUpdater;
    readonly IFailureDetector failureDetector;
    readonly ITaskLogStackFactory taskLogStackFactory;
    readonly IEndpointService endpointService;
    readonly IThrottledClusterWideMutex throttledClusterWideMutex;
    readonly IOctopusFileSystem fileSystem;
    /// <summary>
    /// Queried on every health check, so a change to the toggle applies from the next check.
    /// </summary>
    readonly UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle;
#pragma warning restore CA1823, IDE0052
    // ReSharper restore NotAccessedField.Local

    public OfflineDropHealthProvider(
        OfflineDropTargetFactory offlineDropTargetFactory,
        FROZEN_OfflineDropTargetFactory FROZEN_offlineDropTargetFactory,
        IMachineUpdater machineUpdater,
        IFailureDetector failureDetector,
        ITaskLogStackFactory taskLogStackFactory,
        IEndpointService endpointService,
        IThrottledClusterWideMutex throttledClusterWideMutex,
        IOctopusFileSystem fileSystem,
        UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle)
    {
        this.offlineDropTargetFactory = offlineDropTargetFactory;
        this.FROZEN_offlineDropTargetFactory = FROZEN_offlineDropTargetFactory;
        this.machineUpdater = machineUpdater;
        this.failureDetector = failureDetector;
        this.taskLogStackFactory = taskLogStackFactory;
        this.endpointService = endpointService;
        this.throttledClusterWideMutex = throttledClusterWideMutex;
        this.fileSystem = fileSystem;
        this.useCommonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;
    }

    /// <summary>
    /// exceptionHandling does not decide whether a failure is caught here, since every exception
    /// inside the try is. It only goes to the failure detector, which sets HasFailed.
    /// </summary>
    async Task<IMachineHealthSummary> PerformHealthCheckAndSaveResult(Machine machine, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
    {
        var offlineDropEndpoint = machine.Endpoint as OfflineDropEndpoint;
        // This exception is thrown before the try block, so it reaches the caller instead of
        // becoming an ExecutionFailed result.
        if (offlineDropEndpoint == null)
        {
            throw new InvalidOperationException($"Machine {machine.Id} is not of type OfflineDropEndpoint");
        }

        var taskLog = taskLogStackFactory.PeekTaskLog();
        MachineHealthSummary result;
        try
        {
            // If the mapping yields another endpoint type, this cast throws and the check ends as
            // ExecutionFailed.
            var executionsOfflineDropEndpoint = (ExecutionsOfflineDropEndpoint)MapFromEndpointToExecutionsEndpoint.Map(offlineDropEndpoint, endpointService);
            if (await useCommonOfflineDropFeatureToggle.IsEnabled(cancellationToken))
            {
                var offlineDropBatch = offlineDropTargetFactory.CreateBatch(machine.Id, executionsOfflineDropEndpoint);
                await CheckHealth(offlineDropBatch, taskLog, cancellationToken);
            }
            else
            {
                var batch = FROZEN_offlineDropTargetFactory.CreateBatch(machine.Id, executionsOfflineDropEndpoint);
                await batch.CheckHealth(taskLog, cancellationToken);
            }
            result = await CreateResult(machine, MachineStatus.Online, null, exceptionHandling, null, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception becomes ExecutionFailed, with the pretty-printed exception as details;
            // that includes a missing drop folder or cancellation.
            result = await CreateResult(machine, MachineStatus.ExecutionFailed, ex.PrettyPrint(false), exceptionHandling, ex, cancellationToken);
        }

        // The result is saved on success and on failure alike.
        await machineUpdater.UpdateMachine(result.MachineId, result.State, result.Details, this, cancellationToken);
        return result;
    }

    async Task CheckHealth(OfflineDropBatch offlineDropBatch, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var offlineDropDestinationType = offlineDropBatch.OfflineDropDestinationType;
        // Many-to-many cache destinations have no folder to probe, so they pass with no test.
        if (offlineDropDestinationType == ExecutionsV2.MessageContracts.ServiceBus.ExecutionsOfflineDropDestinationType.ClusterManyToManyCache)
        {
            // There's no test to run
            return;
        }

        // Every other destination type is treated as a file system drop and must have a path; a
        // null path throws, and the caller records ExecutionFailed.
        var dropDirectory = offlineDropBatch.DropFolderPath ?? throw new InvalidExecutionStateException("Drop folder should exist if we are a file system offline drop.");
        taskLog.VerboseFormat("Asserting can write to '{0}'", dropDirectory);
        // The mutex name comes from the directory, so checks of the same folder anywhere in the
        // cluster run one at a time. The lock is released when the using block ends, even after a
        // failed write.
        using (await throttledClusterWideMutex.AcquireAsync(offlineDropBatch.MutexName(dropDirectory), $"Another process is currently checking connectivity to '{dropDirectory}'", cancellationToken, taskLog))
        {
            var testFile = Path.Combine(dropDirectory, "test.txt");
            // Creating the folder first lets a not-yet-existing drop path pass if it can be
            // created. An empty test.txt is then written and deleted, and a failure at any step
            // throws to the caller.
            fileSystem.EnsureDirectoryExists(dropDirectory);
            await fileSystem.OverwriteFileAsync(testFile, "", cancellationToken);
            await fileSystem.DeleteFileAsync(testFile, cancellationToken);
        }
    }

    public async Task UpdateWhenOnline(Machine machine, MachineStatus machineStatus, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Example: Online stores the running server version, and any other status stores null. The
        // fourth argument, which the SSH updater fills from HasLatestCalamariVersion, is always
        // true here.
        var version = machineStatus == MachineStatus.Online ? OctopusApplication.Version : null;
        machine.Online(machineStatus, version, UpgradeStatus.Unknown, true, null, null, null);
    }

    async Task<MachineHealthSummary> CreateResult(Machine machine, MachineStatus machineStatus, string? details, ExceptionHandling exceptionHandling, Exception? exception, CancellationToken cancellationToken)
    {
        var version = machineStatus == MachineStatus.Online ? OctopusApplication.Version : null;
        // exception is null on success; HasFailed comes from the detector, not from machineStatus.
        var hasFailed = await failureDetector.DoesExceptionFailHealthCheck(exception, machine, exceptionHandling, cancellationToken);
        return new MachineHealthSummary(
            machine.Id.ToMachineId(),
            machineStatus,
            hasFailed,
            MachineDescriptionProvider.GetDescription(machine, version),
            details);
    }

    /// <summary>
    /// The exceptionHandling argument is passed on: both public entry points use the mode the
    /// caller gives.
    /// </summary>
    public async Task<IMachineHealthSummary> PerformHealthCheckWithMachinePolicyAndSaveResult(Machine machine, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
    {
        return await PerformHealthCheckAndSaveResult(machine, cancellationToken, exceptionHandling);
    }

    /// <summary>
    /// Runs the same check as the machine policy entry point, whatever healthCheckType is.
    /// </summary>
    public async Task<IMachineHealthSummary> PerformHealthCheckWithHealthCheckTypeAndSaveResult(Machine machine, Core.Model.Policies.HealthCheckType healthCheckType, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
    {
        return await PerformHealthCheckAndSaveResult(machine, cancellationToken, exceptionHandling);
    }
}

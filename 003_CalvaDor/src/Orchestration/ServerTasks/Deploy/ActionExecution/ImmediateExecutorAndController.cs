/*
 * Builds the executor for a machine according to its endpoint type. Kubernetes tentacle, tentacle
 * and SSH endpoints get an immediate executor. Each is built from an execution target from
 * IExecutionTargetFactory, endpoint-specific bootstrap scripts and a command builder factory tied
 * to the current server task id. Offline drop endpoints get a deferred executor, and a feature
 * toggle picks one of two implementations. A small static class also provides shared helpers for
 * checking script results and for building precondition failure exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Tentacle.Contracts;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Tasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Deferred;
using Octopus.FeatureToggles;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;

// ReSharper disable InconsistentNaming
namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

/// <summary>
/// Stateless helpers that turn script results and precondition problems into exceptions.
/// </summary>
public static class ImmediateExecutorSubController
{
    /// <summary>
    /// Leaves success or failure to SuccessArbitrator, which throws when the install result is not
    /// successful. On success it simply returns.
    /// </summary>
    public static void ProcessScriptResult(ScriptResult installResponse)
    {
        SuccessArbitrator.ThrowIfNotSuccessful(installResponse);
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so the caller decides where it is raised. The
    /// message names the required tool flavour.
    /// </summary>
    public static Exception GetExceptionForMissingToolPackage(string toolFlavourId)
    {
        return new Exception($"The precondition checks indicated that the tool {toolFlavourId} is required, however it has not been supplied by the action implementation.");
    }

    /// <summary>
    /// Also returned, not thrown. The message points the reader to earlier log output for the
    /// actual errors.
    /// </summary>
    public static ActivityFailedException GetActivityFailedExceptionForTooManyAttemptsToResolvePreconditions()
    {
        return new ActivityFailedException("Too many attempts to resolve preconditions. Check above for errors.");
    }
}

internal class MachineExecutorFactory : IMachineExecutorFactory
{
    private readonly ImmediateExecutor.Factory immediateExecutorFactory;
    private readonly Deferred.DeferredExecutor.Factory deferredExecutorFactory;
    /// <summary>
    /// Used for offline drop endpoints only when the common offline drop toggle is disabled.
    /// </summary>
    private readonly FROZEN_DeferredExecutor.Factory FROZEN_deferredExecutorFactory;
    private readonly Lazy<ISpecificSpacePartition> spacePartition;
    private readonly IExecutionTargetFactory executionTargetFactory;
    private readonly ITaskContext taskContext;
    private readonly OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle;
    private readonly UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle;
    private readonly UseStagingDirectoriesForBashToolInstallationFeatureToggle useStagingDirectoriesForBashToolInstallationFeatureToggle;

    public MachineExecutorFactory(ImmediateExecutor.Factory immediateExecutorFactory,
        Deferred.DeferredExecutor.Factory deferredExecutorFactory,
        FROZEN_DeferredExecutor.Factory FROZEN_deferredExecutorFactory,
        Lazy<ISpecificSpacePartition> spacePartition,
        IExecutionTargetFactory executionTargetFactory,
        ITaskContext taskContext,
        OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle,
        UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle,
        UseStagingDirectoriesForBashToolInstallationFeatureToggle useStagingDirectoriesForBashToolInstallationFeatureToggle)
    {
        this.immediateExecutorFactory = immediateExecutorFactory;
        this.deferredExecutorFactory = deferredExecutorFactory;
        this.FROZEN_deferredExecutorFactory = FROZEN_deferredExecutorFactory;
        this.spacePartition = spacePartition;
        this.taskContext = taskContext;
        this.octoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
        this.useCommonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;
        this.useStagingDirectoriesForBashToolInstallationFeatureToggle = useStagingDirectoriesForBashToolInstallationFeatureToggle;
        this.executionTargetFactory = executionTargetFactory;
    }

    /// <summary>
    /// Every call resolves the staging-directory toggle first, even for offline drop or unsupported
    /// endpoints where the value is not used. The isolation level reaches only the tentacle and SSH
    /// command builders.
    /// </summary>
    public async Task<IExecutor> Create(
        ExecutionsMachine machine,
        ScriptIsolationLevel defaultIsolationLevel,
        ScriptTicket scriptTicket,
        CancellationToken cancellationToken)
    {
        // The resolved value is passed to each bootstrap script set, so all immediate executors
        // built in this call see the same setting.
        var useStagingDirectoriesResolvedToggle = await useStagingDirectoriesForBashToolInstallationFeatureToggle.Resolve(cancellationToken);
        switch(machine.Endpoint)
        {
            // Checked first, so a Kubernetes tentacle endpoint is handled here even if it would
            // also match the general tentacle case below.
            case ExecutionsKubernetesTentacleEndpoint kubernetesTentacleEndpoint:
            {
                var executionTarget = await executionTargetFactory.CreateForKubernetesTentacle(machine, kubernetesTentacleEndpoint, cancellationToken);
                // The Kubernetes command builder factory gets only the task id, so
                // defaultIsolationLevel has no effect on this path.
                return immediateExecutorFactory(machine.Id, machine.Name, spacePartition.Value.SpaceId, executionTarget, BootstrapScriptFactory.KubernetesBootstrapScripts(useStagingDirectoriesResolvedToggle), new KubernetesTentacleExecuteScriptCommandBuilderFactory(taskContext.TaskId.ToServerTaskId()));
            }

            // The guard matches only endpoints that yield a tentacle configuration. Other
            // endpoints fall through to the SSH, offline drop and default cases.
            case ExecutionsEndpoint endpoint when endpoint.TryGetTentacleEndpointConfiguration(out var tentacleEndpoint):
            {
                var executionTarget = await executionTargetFactory.CreateForTentacle(machine, endpoint, tentacleEndpoint, cancellationToken);
                // Tentacle bootstrap scripts also depend on the octodiff tooling toggle.
                return immediateExecutorFactory(machine.Id, machine.Name, spacePartition.Value.SpaceId, executionTarget, BootstrapScriptFactory.TentacleBootstrapScripts(octoDiffToolingFeatureToggle, useStagingDirectoriesResolvedToggle), new ExecuteShellScriptCommandBuilderFactory(taskContext.TaskId.ToServerTaskId(), defaultIsolationLevel));
            }

            case ExecutionsSshEndpoint sshEndpoint:
            {
                var executionTarget = await executionTargetFactory.CreateForSsh(machine, scriptTicket, sshEndpoint, cancellationToken);
                // SSH bootstrap scripts need the machine, endpoint and script ticket, matching the
                // ticket-based paths used by the SSH target.
                return immediateExecutorFactory(machine.Id, machine.Name, spacePartition.Value.SpaceId, executionTarget, BootstrapScriptFactory.SshBootstrapScripts(machine, sshEndpoint, scriptTicket, useStagingDirectoriesResolvedToggle), new ExecuteShellScriptCommandBuilderFactory(taskContext.TaskId.ToServerTaskId(), defaultIsolationLevel));
            }

            case ExecutionsOfflineDropEndpoint offlineDropEndpoint:
            {
                // The toggle is checked on each call, so switching it affects executors created
                // afterwards. Deferred executors need no execution target or bootstrap scripts.
                if (await useCommonOfflineDropFeatureToggle.IsEnabled(cancellationToken))
                {
                    return deferredExecutorFactory(machine.Id, machine.Name, offlineDropEndpoint);
                }

                return FROZEN_deferredExecutorFactory(machine.Id, machine.Name, offlineDropEndpoint);
            }

            default:
            {
                // The error names the endpoint's deployment target type id.
                throw new NotSupportedException($"{machine.Endpoint.DeploymentTargetType.Id} endpoints cannot be used to create an executor");
            }
        }
    }
}

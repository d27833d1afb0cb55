/*
 * Runs Calamari commands for an offline-drop target by handing each call to an
 * OfflineDropExecutor, which wraps a batch created once when this executor is built. Only
 * ExecuteCalamari does work. UploadFile throws NotSupportedException and ExecuteRawScript throws
 * ControlledFailureException. Every successful call returns a completed process with exit code 0,
 * so failures reach the caller only as exceptions raised from the inner result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using NodaTime;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Deferred;

public class DeferredExecutor : IExecutor
{
#region Factory

    /// <summary>
    /// Carries only the three per-target values, so the clock, factories and toggle must be
    /// supplied by whatever builds this delegate.
    /// </summary>
    public delegate DeferredExecutor Factory(string targetId, string targetName, ExecutionsOfflineDropEndpoint endpoint);
#endregion

    private readonly OfflineDropExecutor offlineDropExecutor;
    private readonly IDeploymentPackageResolverFactory deploymentPackageResolverFactory;
    private readonly OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle;

    public DeferredExecutor(string targetId, string targetName, ExecutionsOfflineDropEndpoint endpoint,
        OfflineDropTargetFactory offlineDropTargetFactory, IOfflineDropOperationExecutor offlineDropOperationExecutor,
        IDeploymentPackageResolverFactory deploymentPackageResolverFactory, IClock clock,
        OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle)
    {
        // The batch is created once per executor, so every ExecuteCalamari call on this instance
        // goes through the same batch.
        var offlineDropBatch = offlineDropTargetFactory.CreateBatch(targetId, endpoint);
        offlineDropExecutor = new OfflineDropExecutor(offlineDropBatch, offlineDropOperationExecutor, clock);
        this.deploymentPackageResolverFactory = deploymentPackageResolverFactory;
        this.octoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
        TargetName = targetName;
    }

    public string TargetName { get; }

    /// <summary>
    /// Because the method is async, the NotSupportedException surfaces when the returned task is
    /// awaited, not at the call itself.
    /// </summary>
    public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await Task.CompletedTask; // keep til we need an async await
        throw new NotSupportedException();
    }

    /// <summary>
    /// Offline-drop endpoints accept only Calamari commands, so raw scripts are rejected with a
    /// controlled failure.
    /// </summary>
    public async Task<IActionHandlerResult> ExecuteRawScript(ScriptCollection scripts, IReadOnlyList<ScriptFile> files,
        bool isRaw, ITaskLog taskLog, CancellationToken cancellationToken,
        ScriptOutputActionHandler scriptOutputActionHandler, TimeSpan? isolationMutexTimeout = null,
        ExecutionIsolation isolationLevel = ExecutionIsolation.None, string? kubernetesScriptPodServiceAccountName = null)
    {
        await Task.CompletedTask; // keep til we need an async await
        throw new ControlledFailureException("Cannot run raw scripts on offline-drop endpoints");
    }

    public async Task<IActionHandlerResult> ExecuteCalamari(
        CalamariFlavour flavour,
        string calamariCommand,
        IReadOnlyList<Argument> calamariArguments,
        IReadOnlyList<ScriptFile> files,
        IReadOnlyList<IDeploymentTool> deploymentTools,
        VariableCollection extraVariables,
        TargetManifest targetManifest,
        CalamariPlatformConstraint calamariPlatformConstraint,
        TimeSpan? mutexTimeout,
        string? mutexName,
        ITaskLog taskLog,
        ActionContainerDetails actionContainerDetails,
        ScriptOutputActionHandler scriptOutputActionHandler,
        CancellationToken cancellationToken)
    {
        // A new Guid string is generated on every call, so no two calls pass the same identifier.
        // mutexTimeout, mutexName, actionContainerDetails and scriptOutputActionHandler are not
        // forwarded.
        var result = await offlineDropExecutor.ExecuteCalamari(Guid.NewGuid().ToString(),
            flavour,
            calamariCommand,
            calamariArguments,
            files,
            deploymentTools,
            extraVariables,
            targetManifest,
            calamariPlatformConstraint,
            taskLog,
            deploymentPackageResolverFactory,
            octoDiffToolingFeatureToggle,
            cancellationToken);

        // Turns any error in the result into an exception. The return below never looks at the
        // result, so skipping this would report a failed run as success.
        result.ThrowIfHasErrorBecauseThisCodeIsNonResilient();

        return ScriptActionHandlerResult.FromScriptResult(ScriptResult.FromCompletedProcess(0));
    }

    /// <summary>
    /// Nothing is released here, and offlineDropExecutor is not disposed by this method.
    /// </summary>
    public void Dispose()
    {
    }
}

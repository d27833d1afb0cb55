/*
 * Supplies an IExecutor whose work methods never run anything: uploading a file, running a raw
 * script or invoking Calamari all throw InvalidOperationException, while Dispose does nothing.
 * ResilientExecutorFactory hands out this type, so any caller that reaches one of these methods
 * through such an executor fails at once instead of contacting a target.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class NoOpExecutor : IExecutor
{
    /// <summary>
    /// Holds no resources, so disposing does nothing and may be called any number of times.
    /// </summary>
    public void Dispose()
    {
    }

    public string TargetName => "";

    /// <summary>
    /// Throws before the package stream, log or token are used, so nothing in this executor reads
    /// the caller's data stream.
    /// </summary>
    public Task<UploadResult> UploadFile(string fileName, Halibut.DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        throw new InvalidOperationException("This should never happen! The V2 pipeline should never use this class!");
    }

    /// <summary>
    /// Every argument, including the isolation and service-account options, is ignored; because the
    /// method is not async, the exception is thrown synchronously rather than returned as a faulted
    /// task.
    /// </summary>
    public Task<IActionHandlerResult> ExecuteRawScript(
        ScriptCollection scripts,
        IReadOnlyList<ScriptFile> files,
        bool isRaw,
        ITaskLog taskLog,
        CancellationToken cancellationToken,
        ScriptOutputActionHandler scriptOutputActionHandler,
        TimeSpan? isolationMutexTimeout = null,
        ExecutionIsolation isolationLevel = ExecutionIsolation.None,
        string? kubernetesScriptPodServiceAccountName = null)
    {
        throw new InvalidOperationException("This should never happen! The V2 pipeline should never use this class!");
    }

    /// <summary>
    /// Like the other work methods, this throws synchronously whatever flavour, command or
    /// arguments are supplied.
    /// </summary>
    public Task<IActionHandlerResult> ExecuteCalamari(
        CalamariFlavour flavour,
        string calamariCommand,
        IReadOnlyList<Argument> calamariArguments,
        IReadOnlyList<ScriptFile> files,
        IReadOnlyList<IDeploymentTool> deploymentTools,
        VariableCollection extraVariables,
        TargetManifest targetManifest,
        CalamariPlatformConstraint calamariPlatformConstraint,
        TimeSpan? mutexTimeout,
        string isolationMutexName,
        ITaskLog taskLog,
        ActionContainerDetails actionContainerDetails,
        ScriptOutputActionHandler scriptOutputActionHandler,
        CancellationToken cancellationToken)
    {
        throw new InvalidOperationException("This should never happen! The V2 pipeline should never use this class!");
    }
}

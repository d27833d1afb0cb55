using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;

/// <summary>
/// Asks a Kubernetes agent to start a script in a script pod: as for any script, plus whether it is raw, the pod's image, service account and auth context, and the platform it targets.
/// </summary>
public record StartKubernetesScriptSideEffect(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    MachineId MachineId,
    CalamariExecutionPhase? CalamariExecutionPhase,
    WorkerDto? WorkerDto,
    ScriptCollection Scripts,
    ScriptIsolationLevel ScriptIsolationLevel,
    string? IsolationMutexName,
    TimeSpan? IsolationMutexTimeout,
    string[] BootstrapperArguments,
    ScriptFileWithContent[] ScriptFiles,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId,
    bool IsRaw,
    KubernetesImageConfigurationDto? KubernetesImageConfiguration,
    string? ServiceAccountName,
    KubernetesAgentAuthContext? AuthContext,
    string? TargetPlatform) : ISideEffect, IStartScriptOnTentacleSideEffect, IHaveStartExecuteScriptCommandData, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;

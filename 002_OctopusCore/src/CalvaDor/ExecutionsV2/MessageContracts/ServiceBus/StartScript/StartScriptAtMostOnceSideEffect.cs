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
/// Asks a machine that can start scripts idempotently to start a script at most once; whether it did is verified afterwards.
/// </summary>
public record StartScriptAtMostOnceSideEffect(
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
    CorrelationId TaskLogCorrelationId) : ISideEffect, IStartScriptOnTentacleSideEffect, IHaveStartExecuteScriptCommandData, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;

using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;

/// <summary>
/// Asks for a (Bash) script to be run on an SSH target, reporting progress at the intervals the
/// stepwise configuration gives.
/// </summary>
public record StartSshScriptSideEffect(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    ExecutionsMachineDto? Machine,
    CalamariExecutionPhase? CalamariExecutionPhase,
    ScriptCollection Scripts,
    ScriptIsolationLevel ScriptIsolationLevel,
    string? IsolationMutexName,
    TimeSpan? IsolationMutexTimeout,
    string[] BootstrapperArguments,
    ScriptFileWithContent[] ScriptFiles,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId,
    StepwiseConfiguration ProgressUpdateConfiguration) : ISideEffect, IHaveStartExecuteScriptCommandData, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;

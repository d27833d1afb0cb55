using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.ServiceBus.Abstractions;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;

/// <summary>
/// Asks a Tentacle to install a package: the package is uploaded as a script file named after the package file (a delta against the version the machine already holds when there is one), then the installation scripts run.
/// No mutex name is given at construction: the agent's default mutex applies unless one is set.
/// </summary>
public record StartPackageInstallationScriptSideEffect(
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
    string PackageId,
    IDeploymentPackageVersion DeploymentPackageVersion,
    CompressionType CompressionType,
    string PackageFilename,
    ScriptIsolationLevel ScriptIsolationLevel,
    CorrelationId TaskLogCorrelationId,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    PreviouslyAcquiredPackageVersion? PreviouslyAcquiredPackageVersion) : ISideEffect, IStartScriptOnTentacleSideEffect, IHaveStartPackageInstallationExecuteScriptCommandData, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId
{
    public string? IsolationMutexName { get; init; }
}

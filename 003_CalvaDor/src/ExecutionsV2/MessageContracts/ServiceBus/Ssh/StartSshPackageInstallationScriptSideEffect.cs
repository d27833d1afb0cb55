using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.ServiceBus.Abstractions;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;

/// <summary>
/// Asks for a package to be installed on an SSH target: the package is uploaded as a script file
/// named after the package file (a delta against the version the machine already holds when there
/// is one), then the installation scripts run, reporting progress at the intervals the stepwise
/// configuration gives. No mutex name is given at construction: the default mutex applies unless
/// one is set.
/// </summary>
public record StartSshPackageInstallationScriptSideEffect(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    ExecutionsMachineDto? Machine,
    CalamariExecutionPhase? CalamariExecutionPhase,
    ScriptCollection Scripts,
    string PackageId,
    IDeploymentPackageVersion DeploymentPackageVersion,
    CompressionType CompressionType,
    string PackageFilename,
    ScriptIsolationLevel ScriptIsolationLevel,
    CorrelationId TaskLogCorrelationId,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    PreviouslyAcquiredPackageVersion? PreviouslyAcquiredPackageVersion,
    StepwiseConfiguration ProgressUpdateConfiguration) : ISideEffect, IHaveStartPackageInstallationExecuteScriptCommandData, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId
{
    public string? IsolationMutexName { get; init; }
}

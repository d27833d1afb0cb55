using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for a Calamari command's files to be written into an offline drop: the PowerShell file that runs it, its resources and command files, under the named mutex.
/// </summary>
public record OfflineDropWriteCommandFilesSideEffect(
    OfflineDropOperationId OperationId,
    string ExecuteCalamariId,
    string ActionName,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    string PlannedActionId,
    MachineId DeploymentTargetId,
    CorrelationId TaskLogCorrelationId,
    OfflineDropCommandFileDto ExecutionPowershellFile,
    string ExecutionDirectory,
    string MachineProjectId,
    string ResourceDirectory,
    List<OfflineDropCommandFileDto> CommandFiles,
    string ExecutionPowershellStatement,
    string MutexName) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;

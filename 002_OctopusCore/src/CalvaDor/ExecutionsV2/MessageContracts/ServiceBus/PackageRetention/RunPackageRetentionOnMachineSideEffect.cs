using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;

/// <summary>
/// Asks for package retention to run on a machine, as the named Calamari command with the given
/// parameters, logging to the given task log block.
/// </summary>
public record RunPackageRetentionOnMachineSideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    PackageRetentionOnMachineCommandExecutionId PackageRetentionOnMachineCommandExecutionId,
    string Name,
    ExecutionsMachineDto? Machine,
    CalamariExecutionParametersDto ExecutionParameters,
    CorrelationId CorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;

using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Starts the package acquisition of one step of a process execution; the execution handles it
/// when the message comes back to it, not when the step asks for it.
/// </summary>
public record StartV1PackageAcquisitionInV2SideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;

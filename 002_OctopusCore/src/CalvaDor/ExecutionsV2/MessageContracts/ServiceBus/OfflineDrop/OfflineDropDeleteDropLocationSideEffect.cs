using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for one dropped deployment's location on an offline drop target to be deleted by retention.
/// </summary>
public record OfflineDropDeleteDropLocationSideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    MachineId MachineId,
    string DroppedTo,
    CorrelationId CorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;

using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// An action of an execution has completed, on a machine or not, and whether it failed.
/// </summary>
public record ActionExecutionCompletedServiceBusEvent(
    ModellingExecutionId ExecutionId,
    ExecutionType ExecutionType,
    ProjectId? ProjectId,
    string ActionId,
    string ActionType,
    MachineId? MachineId,
    CorrelationId CorrelationId,
    bool Failed) : IEvent;

using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A script could not be cancelled on its machine, with the error.
/// </summary>
public record ScriptCancellationFailedServiceBusEvent(
    CalamariExecutionId CalamariExecutionId,
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionPhase? CalamariExecutionPhase,
    KnownExecutionErrorDto Error,
    Instant CreatedAt,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;

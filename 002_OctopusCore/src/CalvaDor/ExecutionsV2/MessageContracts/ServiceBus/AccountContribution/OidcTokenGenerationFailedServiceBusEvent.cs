using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;

/// <summary>
/// The OIDC tokens an action asked for could not be generated; carries the error's message as a
/// sensitive value.
/// </summary>
public record OidcTokenGenerationFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    MachineExecutionId MachineExecutionId,
    StepExecutionId StepExecutionId,
    ActionExecutionId ActionExecutionId,
    SensitiveString ErrorMessage) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;

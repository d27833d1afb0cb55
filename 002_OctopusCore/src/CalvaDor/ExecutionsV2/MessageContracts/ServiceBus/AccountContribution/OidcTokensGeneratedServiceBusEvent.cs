using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;

/// <summary>
/// The OIDC tokens an action asked for were generated (or answered with a warning), one result per request.
/// </summary>
public record OidcTokensGeneratedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    MachineExecutionId MachineExecutionId,
    StepExecutionId StepExecutionId,
    ActionExecutionId ActionExecutionId,
    OidcTokenRequestResultDto[] OidcTokenRequestResults) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;

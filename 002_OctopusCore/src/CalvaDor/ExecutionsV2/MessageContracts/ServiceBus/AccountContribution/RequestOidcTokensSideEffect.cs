using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;

/// <summary>
/// Asks for the OIDC tokens an action's accounts need before the action is dispatched.
/// </summary>
public record RequestOidcTokensSideEffect(
    ProcessExecutionId ProcessExecutionId,
    MachineExecutionId MachineExecutionId,
    StepExecutionId StepExecutionId,
    ActionExecutionId ActionExecutionId,
    OidcTokenRequestDto[] OidcTokenRequests) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;

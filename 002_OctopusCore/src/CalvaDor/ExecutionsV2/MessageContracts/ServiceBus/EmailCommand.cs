using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Sends the email an action composed: subject, body (HTML or text), the addresses and teams to send it to, copy and blind-copy, and its priority.
/// </summary>
public record EmailCommand(
    EmailId EmailId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    CorrelationId TaskLogCorrelationId,
    string? Subject,
    string? Body,
    bool IsBodyHtml,
    string? ToAddresses,
    string? ToTeamIds,
    string? CcAddresses,
    string? CcTeamIds,
    string? BccAddresses,
    string? BccTeamIds,
    string? Priority) : ICommand, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;

/*
 * Records how an ArgoCD application sync interruption ended: when it completed, and the optional
 * health outcome and message. Unlike the manual and guidance interruptions, it passes no
 * responsible user to the base, so ResponsibleUser stays null.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.ServerTasks;

public class ExecutionsArgoCDApplicationSyncInterruption : ExecutionsBaseInterruption
{
    /// <summary>
    /// Null while no outcome has been recorded, for example before the interruption completes.
    /// </summary>
    public ExecutionVerifyArgoCDApplicationHealthyOutcome? Outcome { get; private set; }

    public string? Message { get; private set; }

    public ExecutionsArgoCDApplicationSyncInterruption(
        ExecutionsInterruptionId id,
        DateTimeOffset? completed,
        ExecutionVerifyArgoCDApplicationHealthyOutcome? outcome,
        string? message)
        : base(id, completed)
    {
        this.Outcome = outcome;
        this.Message = message;
    }

    /// <summary>
    /// Factory that hands every argument straight to the constructor; the constructor is public as
    /// well, so both paths yield the same object.
    /// </summary>
    public static ExecutionsArgoCDApplicationSyncInterruption Create(
        ExecutionsInterruptionId executionsInterruptionId,
        DateTimeOffset? completed,
        ExecutionVerifyArgoCDApplicationHealthyOutcome? outcome,
        string? message)
    {
        return new(executionsInterruptionId, completed, outcome, message);
    }
}

/*
 * Records a guidance interruption: it pairs the internal interruption id with an external id, and
 * adds when it completed, who responded and the guidance outcome. Create and the public
 * constructor take the same arguments, in the same order.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Users;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ServerTasks;

public class ExecutionsGuidanceInterruption : ExecutionsBaseInterruption
{
    /// <summary>
    /// Kept separate from the base Id, which is the internal interruption id.
    /// </summary>
    public ExternalInterruptionId ExternalId { get; private set; }
    /// <summary>
    /// Null until guidance has been given.
    /// </summary>
    public ExecutionsGuidanceOutcome? Outcome { get; private set; }

    public ExecutionsGuidanceInterruption(
        ExecutionsInterruptionId id,
        ExternalInterruptionId externalId,
        DateTimeOffset? completed,
        ExecutionsUser? responsibleUser,
        ExecutionsGuidanceOutcome? outcome)
        : base(id, completed, responsibleUser)
    {
        this.ExternalId = externalId;
        this.Outcome = outcome;
    }

    /// <summary>
    /// Renames the first parameter to executionsInterruptionId and otherwise forwards each argument
    /// unchanged.
    /// </summary>
    public static ExecutionsGuidanceInterruption Create(
        ExecutionsInterruptionId executionsInterruptionId,
        ExternalInterruptionId externalId,
        DateTimeOffset? completed,
        ExecutionsUser? responsibleUser,
        ExecutionsGuidanceOutcome? outcome)
    {
        return new(executionsInterruptionId, externalId, completed, responsibleUser, outcome);
    }
}

/*
 * Abstract base holding the identity, completion time and optional responsible user shared by
 * every interruption kind here; subclasses add their own outcome fields.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Users;

namespace CalvaDor.ExecutionsV2.Model.ServerTasks;

public abstract class ExecutionsBaseInterruption
{
    public ExecutionsInterruptionId Id { get; private set; }

    /// <summary>
    /// Null means the interruption has not completed yet.
    /// </summary>
    public DateTimeOffset? Completed { get; private set; }

    public ExecutionsUser? ResponsibleUser { get; private set; }

    /// <summary>
    /// ResponsibleUser defaults to null, so subclasses that have no user can omit it.
    /// </summary>
    protected ExecutionsBaseInterruption(ExecutionsInterruptionId id, DateTimeOffset? completed, ExecutionsUser? responsibleUser = null)
    {
        Id = id;
        Completed = completed;
        ResponsibleUser = responsibleUser;
    }
}

/*
 * Records a manual intervention: whether the run may proceed and any notes. Both constructors are
 * private, so code outside the class can build one only through Create.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Users;

namespace CalvaDor.ExecutionsV2.Model.ServerTasks;

public class ExecutionsManualInterventionInterruption : ExecutionsBaseInterruption
{
    /// <summary>
    /// Nullable, so a null decision can be told apart from an explicit false.
    /// </summary>
    public bool? CanProceed { get; private set; }
    public string? Notes { get; private set; }

    /// <summary>
    /// Parameterless constructor, reachable only within the class, that fills an empty id, no
    /// completion time, no user, CanProceed false and no notes.
    /// </summary>
    ExecutionsManualInterventionInterruption()
        : this(new ExecutionsInterruptionId(string.Empty), null, null, false, null)
    {
    }
    ExecutionsManualInterventionInterruption(
        ExecutionsInterruptionId id,
        DateTimeOffset? completed,
        ExecutionsUser? responsibleUser,
        bool? canProceed,
        string? notes)
        : base(id, completed, responsibleUser)
    {
        CanProceed = canProceed;
        Notes = notes;
    }

    /// <summary>
    /// Declares responsibleUser as non-nullable, while the private constructor accepts null.
    /// </summary>
    public static ExecutionsManualInterventionInterruption Create(
        ExecutionsInterruptionId executionsInterruptionId,
        DateTimeOffset? completed,
        ExecutionsUser responsibleUser,
        bool? canProceed,
        string? notes)
    {
        return new(executionsInterruptionId, completed, responsibleUser, canProceed, notes);
    }
}

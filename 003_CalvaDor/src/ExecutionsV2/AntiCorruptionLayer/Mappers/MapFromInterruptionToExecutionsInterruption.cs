/*
 * Converts a server task Interruption into an executions interruption. It chooses the branch from
 * the Interruption's Type value rather than its runtime class. The caller supplies the user, so
 * nothing here looks the user up. Any other type value throws NotSupportedException.
 */
using System;
using Octopus.Core.Resources;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Users;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromInterruptionToExecutionsInterruption
{
    /// <summary>
    /// The user is passed unchanged to whichever interruption gets built.
    /// </summary>
    public static ExecutionsBaseInterruption Map(Interruption interruption, ExecutionsUser user)
    {
        return interruption.Type switch
        {
            InterruptionType.Guidance => CreateExecutionsGuidanceInterruption(interruption, user),
            InterruptionType.ManualIntervention => CreateExecutionsManualInterventionInterruption(
                interruption,
                user),
            _ => throw new NotSupportedException($"Interruption type '{interruption.Type}' not supported")
        };
    }

    private static ExecutionsGuidanceInterruption CreateExecutionsGuidanceInterruption(Interruption interruption, ExecutionsUser user)
    {
        // Guidance is built with the constructor directly, whereas manual intervention uses the
        // Create factory.
        return new ExecutionsGuidanceInterruption(
            new ExecutionsInterruptionId(interruption.Id),
            interruption.ExternalId,
            interruption.Completed,
            user,
            MapFromGuidanceOutcomeToExecutionsGuidanceOutcome.Map(interruption.GetGuidance().Item1));
    }

    private static ExecutionsManualInterventionInterruption CreateExecutionsManualInterventionInterruption(
        Interruption interruption,
        ExecutionsUser user)
    {
        // Approval is read through IsApproved and the notes through GetNotes; both are passed to
        // the factory as CanProceed and notes.
        return ExecutionsManualInterventionInterruption.Create(
            new ExecutionsInterruptionId(interruption.Id),
            interruption.Completed,
            user,
            interruption.IsApproved(),
            interruption.GetNotes());
    }
}

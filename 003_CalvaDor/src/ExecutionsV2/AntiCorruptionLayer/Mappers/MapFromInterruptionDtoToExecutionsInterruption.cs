/*
 * Converts a service bus interruption DTO into an executions interruption by testing its runtime
 * subtype. Manual intervention DTOs and guidance DTOs each have their own builder. Each builder
 * maps the optional responsible user, unwraps the tiny-type id value into an
 * ExecutionsInterruptionId, and calls the model's Create factory. Any other subtype is rejected.
 */
using System;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.ExecutionsV2.Model.GuidedFailure;
using CalvaDor.ExecutionsV2.Model.ServerTasks;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromInterruptionDtoToExecutionsInterruption
{
    public static ExecutionsBaseInterruption Map(InterruptionDto interruption)
    {
        // The manual intervention check runs before the guidance check. A DTO matching neither
        // check falls through to the exception below.
        if (interruption is ManualInterventionInterruptionDto manualInterventionInterruptionDto)
        {
            return MapToManualInterventionInterruption(manualInterventionInterruptionDto);
        }

        if (interruption is GuidanceInterruptionDto guidanceInterruptionDto)
        {
            return MapToGuidanceInterruption(guidanceInterruptionDto);
        }

        // The message names the unsupported runtime type. A null interruption fails both type
        // tests and then throws NullReferenceException from GetType instead of this exception.
        throw new NotSupportedException("Interruption type is not supported: " + interruption.GetType().Name);
    }

    static ExecutionsManualInterventionInterruption MapToManualInterventionInterruption(
        ManualInterventionInterruptionDto interruption)
    {
        // A missing responsible user stays null and is never passed to the user mapper.
        var user = interruption.ResponsibleUser is not null
            ? MapFromUserDtoToExecutionsUser.Map(interruption.ResponsibleUser)
            : null;
        // Manual intervention carries the CanProceed flag and free-text notes rather than an
        // external id or outcome.
        return ExecutionsManualInterventionInterruption.Create(
            new ExecutionsInterruptionId(interruption.Id.Value),
            interruption.Completed,
            user,
            interruption.CanProceed,
            interruption.Notes);
    }

    static ExecutionsGuidanceInterruption MapToGuidanceInterruption(GuidanceInterruptionDto guidanceInterruption)
    {
        // A missing responsible user stays null here too.
        var user = guidanceInterruption.ResponsibleUser is not null
            ? MapFromUserDtoToExecutionsUser.Map(guidanceInterruption.ResponsibleUser)
            : null;
        // Guidance keeps the DTO's external id and converts its outcome through the guidance
        // outcome mapper.
        return ExecutionsGuidanceInterruption.Create(
            new ExecutionsInterruptionId(guidanceInterruption.Id.Value),
            guidanceInterruption.ExternalId,
            guidanceInterruption.Completed,
            user,
            MapFromGuidanceOutcomeToExecutionsGuidanceOutcome.Map(guidanceInterruption.Outcome));
    }
}

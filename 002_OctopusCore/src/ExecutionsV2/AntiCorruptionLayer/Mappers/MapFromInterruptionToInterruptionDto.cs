/*
 * Converts a core interruption to the core service bus DTO and handles only guidance and manual
 * intervention. Any other type throws NotSupportedException, including the Argo CD and pull
 * request types that the executions mapper accepts. Ids go through ToInterruptionId.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromInterruptionToInterruptionDto
{
    public static InterruptionDto Map(Interruption interruption)
    {
        return interruption.Type switch
        {
            InterruptionType.Guidance => CreateGuidanceInterruptionDto(interruption),
            InterruptionType.ManualIntervention => CreateManualInterventionInterruptionDto(interruption),
            _ => throw new NotSupportedException($"Interruption type '{interruption.Type}' not supported")
        };
    }

    static GuidanceInterruptionDto CreateGuidanceInterruptionDto(Interruption interruption)
    {
        // Unlike the executions mapper, this passes the guidance outcome through untranslated and
        // discards the second element of the pair.
        var (outcome, _) = interruption.GetGuidance();

        return new GuidanceInterruptionDto(
            interruption.Id.ToInterruptionId(),
            interruption.ExternalId,
            interruption.Completed,
            null,
            outcome);
    }

    static ManualInterventionInterruptionDto CreateManualInterventionInterruptionDto(Interruption interruption)
    {
        // Builds the same shape as the executions variant, with approval and notes read from the
        // interruption, but uses the core DTO type.
        return new ManualInterventionInterruptionDto(
            interruption.Id.ToInterruptionId(),
            interruption.Completed,
            null,
            interruption.IsApproved(),
            interruption.GetNotes()
        );
    }
}

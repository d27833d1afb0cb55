/*
 * Converts a core interruption into the executions DTO for its type, choosing a builder for
 * guidance, manual intervention, Argo CD application sync or pull request completion. Each builder
 * wraps the id in ExecutionsInterruptionId and copies the completed flag along with data specific
 * to that type. Any other type throws NotSupportedException.
 */
using Octopus.Core.Model.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromInterruptionToExecutionsInterruptionDto
{
    public static ExecutionsInterruptionDto Map(Interruption interruption)
    {
        return interruption.Type switch
        {
            InterruptionType.Guidance => CreateGuidanceInterruptionDto(interruption),
            InterruptionType.ManualIntervention => CreateManualInterventionInterruptionDto(interruption),
            InterruptionType.ArgoCDApplicationSync => CreateArgoCDApplicationSyncInterruptionDto(interruption),
            InterruptionType.PullRequestCompletion => CreatePullRequestCompletionInterruptionDto(interruption),
            _ => throw new NotSupportedException($"Interruption type '{interruption.Type}' not supported")
        };
    }

    /// <summary>
    /// Reads the result and the message from the interruption's form values by key.
    /// GetValueOrDefault gives the default when a key is missing, and the result then passes
    /// through the outcome mapper.
    /// </summary>
    static ExecutionsInterruptionDto CreateArgoCDApplicationSyncInterruptionDto(Interruption interruption)
    {
        return new ExecutionsArgoCDApplicationSyncInterruptionDto(
            new ExecutionsInterruptionId(interruption.Id),
            interruption.Completed,
            ExecutionVerifyArgoCDApplicationHealthyOutcomeMapper.Map(interruption.Form.Values.GetValueOrDefault("ArgoCDResult")),
            interruption.Form.Values.GetValueOrDefault("ArgoCDMessage"));
    }

    static ExecutionsInterruptionDto CreateGuidanceInterruptionDto(Interruption interruption)
    {
        // Only the outcome from the guidance pair is used. It is translated by the guidance
        // outcome mapper, which throws on an unhandled value.
        var (outcome, _) = interruption.GetGuidance();

        return new ExecutionsGuidanceInterruptionDto(
            new ExecutionsInterruptionId(interruption.Id),
            interruption.ExternalId,
            interruption.Completed,
            null,
            MapFromGuidanceOutcomeToExecutionsGuidanceOutcome.Map(outcome));
    }

    static ExecutionsInterruptionDto CreateManualInterventionInterruptionDto(Interruption interruption)
    {
        return new ExecutionsManualInterventionInterruptionDto(
            new ExecutionsInterruptionId(interruption.Id),
            interruption.Completed,
            null,
            interruption.IsApproved(),
            interruption.GetNotes()
        );
    }

    /// <summary>
    /// Takes the two aggregate pull request flags straight from the interruption.
    /// </summary>
    static ExecutionsInterruptionDto CreatePullRequestCompletionInterruptionDto(Interruption interruption)
    {
        return new ExecutionsPullRequestCompletionInterruptionDto(
            new ExecutionsInterruptionId(interruption.Id),
            interruption.Completed,
            interruption.AreAllPullRequestsCompleted,
            interruption.AreAllPullRequestsMerged
        );
    }
}

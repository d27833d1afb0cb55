/*
 * Flattens an InsightsDeploymentWithMetrics into a response deployment entry. Version objects
 * become their OriginalString text, and the stored task state becomes the contract's TaskState
 * through ToTaskState.
 */
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.GetDeployments.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;

namespace Octopus.Core.Features.Insights.GetDeployments.Mapping;

static class InsightsDeploymentWithMetricsExtensionMethods
{
    public static InsightsDeploymentsForXResponseDeployment ToInsightsDeploymentsForXResponseDeployment(
        this InsightsDeploymentWithMetrics source)
    {
        // Arguments are positional and must follow the constructor's parameter order, which
        // differs from the order in which the response declares its properties. The nullable
        // versions use ?. so a missing version stays null instead of throwing.
        return new InsightsDeploymentsForXResponseDeployment(
            source.Id,
            source.ReleaseVersion.OriginalString,
            source.TaskState.ToTaskState(),
            source.QueueTime,
            source.StartTime,
            source.CompletedTime,
            source.HadGuidedFailure,
            source.LeadTime,
            source.LeadTimeCalculatedFromVersion?.OriginalString,
            source.TimeSincePreviouslySuccessfulDeployment,
            source.TimeToRecovery,
            source.DeploymentsUntilRecovery,
            source.PreviousSuccessfulDeploymentId,
            source.RecoveredFromFailedDeploymentId,
            source.RecoveredFromFailedReleaseVersion?.OriginalString);
    }
}

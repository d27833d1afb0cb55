/*
 * Walks deployments in completion order and marks each successful deployment without guided
 * failure that ends a run of preventable failures. It records the time since the first failure of
 * that run, the number of deployments it took, and that failure's id and release version.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Data;

namespace Octopus.Core.Features.Insights.Calculators;

static class TimeToRecoveryCalculator
{
    public static void PopulateTimeToRecovery(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        InsightsDeploymentWithMetrics? failedDeploymentTrackingTime = null;
        var deploymentsUntilRecovery = 0;

        foreach (var deployment in deployments.OrderBy(d => d.CompletedTime))
        {
            // Only these two fields are reset for every deployment; the recovered-from fields are
            // written only on recovery.
            deployment.TimeToRecovery = null;
            deployment.DeploymentsUntilRecovery = null;

            // The first failure of a run is kept as the start; later failures only add to the
            // count. Example: fail, fail, success gives counts 0, 1, then 2, so
            // DeploymentsUntilRecovery is 2.
            if (deployment.WasPreventableFailure && failedDeploymentTrackingTime is null)
            {
                failedDeploymentTrackingTime = deployment;
                deploymentsUntilRecovery = 0;
            }
            else if (deployment.WasPreventableFailure && failedDeploymentTrackingTime is not null)
            {
                deploymentsUntilRecovery++;
            }
            else if (deployment.WasSuccessWithoutGuidedFailure && failedDeploymentTrackingTime is not null)
            {
                deploymentsUntilRecovery++;
                deployment.TimeToRecovery = deployment.CompletedTime - failedDeploymentTrackingTime.CompletedTime;
                deployment.DeploymentsUntilRecovery = deploymentsUntilRecovery;
                deployment.RecoveredFromFailedDeploymentId = failedDeploymentTrackingTime.Id;
                deployment.RecoveredFromFailedReleaseVersion = failedDeploymentTrackingTime.ReleaseVersion;

                // Clearing the tracker lets the next preventable failure start a new run; a
                // success with no tracked failure, or any other deployment, matches no branch and
                // changes nothing.
                failedDeploymentTrackingTime = null;
            }
        }
    }
}

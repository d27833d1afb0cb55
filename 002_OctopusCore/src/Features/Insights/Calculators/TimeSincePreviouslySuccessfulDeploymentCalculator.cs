/*
 * Orders the successful deployments without guided failure by completion time. For each one, it
 * records the gap since the previous such deployment and that deployment's id, mutating them in
 * place.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Data;

namespace Octopus.Core.Features.Insights.Calculators;

static class TimeSincePreviouslySuccessfulDeploymentCalculator
{
    public static void PopulateTimeSincePreviouslySuccessfulDeployment(IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments)
    {
        var relevantDeploymentsToUs = deployments.Where(d => d.WasSuccessWithoutGuidedFailure).OrderBy(d => d.CompletedTime).ToList();

        // Starting at 1 leaves the earliest deployment unset, and fewer than two deployments
        // change nothing.
        for (var i = 1; i < relevantDeploymentsToUs.Count; i++)
        {
            var previous = relevantDeploymentsToUs[i - 1];
            var current = relevantDeploymentsToUs[i];

            current.TimeSincePreviouslySuccessfulDeployment = current.CompletedTime - previous.CompletedTime;
            current.PreviousSuccessfulDeploymentId = previous.Id;
        }
    }
}

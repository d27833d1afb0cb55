/*
 * Deployment failure counts for an Insights metric, where a success that needed guided failure
 * counts as failed.
 */
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    [Experimental]
    public record InsightsFailureRateMetricResource(int Successful, int DeploymentFailure, int SuccessfulButHadGuidedFailure)
    {
        public int Total => Successful + Failed;
        public int Failed => DeploymentFailure + SuccessfulButHadGuidedFailure;
        /// <summary>
        /// Returns null instead of dividing by zero. For example, 8 successful, 1 failure and 1
        /// guided failure give 2 of 10, a rate of 0.2.
        /// </summary>
        public double? Rate => Total == 0 ? null : (double)Failed / Total;
    }
}

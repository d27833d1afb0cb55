using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NodaTime;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    /// <summary>
    /// These metric definitions are defined in the UI as well Octopus.Core.Features.Insights.Calculators
    /// Changes here must not break the contract (things can be removed or renamed)
    /// </summary>
    [ExperimentalAttribute]
    public class InsightsDataSeriesResource
    {
        /// <summary>
        /// A named series with one entry per interval, in the order the intervals are given.
        /// </summary>
        public InsightsDataSeriesResource(string name, IReadOnlyList<Interval> intervals)
        {
            Name = name;
            Intervals = intervals;
        }

        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Get-only, so it can be set only through the constructor.
        /// </summary>
        [Required]
        public IReadOnlyList<Interval> Intervals { get; }

        /// <summary>
        /// One interval's figures; StartOfInterval is a date with no time zone, read in the zone
        /// the intervals were cut in.
        /// </summary>
        public record Interval(
            LocalDate StartOfInterval,
            int NumberOfSuccessfulDeployments,
            Metric<Duration> LeadTime,
            InsightsFailureRateMetricResource DeploymentFailureRate,
            Metric<Duration> TimeSincePreviousDeployment,
            Metric<Duration> MeanTimeToRecovery,
            Metric<double> DeploymentsUntilRecovery,
            Metric<Duration> DeploymentQueuedDuration,
            Metric<Duration> SuccessfulDeploymentDuration);

        /// <summary>
        /// Summary statistics over Count values; NinetyFifth is the 95th percentile.
        /// </summary>
        public record Metric<T>(int Count, T Mean, T Median, T Min, T Max, T NinetyFifth);
    }
}

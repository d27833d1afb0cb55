/*
 * Three time ranges; LastMonth, the first member, is the default value.
 */
namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    public enum InsightsTimeRange {LastMonth, LastQuarter, LastYear }
}

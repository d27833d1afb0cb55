/*
 * Three granularities; Monthly is first and is therefore the default value.
 */
#nullable enable
namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    public enum InsightsGranularity { Monthly, Weekly, Daily }
}

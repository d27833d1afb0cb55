/*
 * Seven ways to split metrics; None is first and is therefore the default.
 */
#nullable enable
namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    public enum InsightsMetricsSplit { None, Project, ProjectGroup, Environment, EnvironmentGroup, Tenant, TenantTagSet }
}

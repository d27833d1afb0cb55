/*
 * Three tenant filters; UntenantedAndAllTenants is the default as the first member.
 */
#nullable enable
namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    public enum InsightsTenantFilter { UntenantedAndAllTenants, Untenanted, SingleTenant }
}

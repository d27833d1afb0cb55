/*
 * Marks InsightsDeploymentWithMetrics as a type the restriction map treats as not restrictable.
 */
using Octopus.Core.Features.Insights.Data;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.InsightsRestrictions
{
    public class InsightsDeploymentWithMetricsRestriction : IsNotARestrictableModel<InsightsDeploymentWithMetrics>
    {
    }
}

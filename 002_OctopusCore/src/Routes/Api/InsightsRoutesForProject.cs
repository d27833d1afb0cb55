/*
 * Builds the project insights metrics route from ProjectScopedRoutes with optional filter
 * variables.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct InsightsRoutesForProject
    {
        readonly ProjectScopedRoutes _routes;

        public InsightsRoutesForProject(ProjectScopedRoutes routes)
        {
            _routes = routes;
        }

        /// <summary>
        /// This uses BareProjectRoute rather than the Route method used by the other project-scoped
        /// structs.
        /// </summary>
        public string InsightsMetrics => _routes.BareProjectRoute(
            "insights/metrics{?channelId,environmentId,tenantId,tenantFilter,timeRange,granularity,timeZone}");
    }
}

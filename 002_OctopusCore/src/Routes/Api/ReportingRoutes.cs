/*
 * Exposes one reporting template, deployment counts grouped by week and filtered by optional
 * projectIds, resolved with the RouteBuilder passed in.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ReportingRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ReportingRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string DeploymentsCountedByWeekTemplate => routeBuilder.RouteForApi("reporting/deployments-counted-by-week{?projectIds}");
    }
}

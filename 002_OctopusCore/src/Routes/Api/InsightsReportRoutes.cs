/*
 * Builds insights report routes for paged listing, single reports and report logos.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct InsightsReportRoutes
    {
        readonly RouteBuilder routeBuilder;

        public InsightsReportRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi(
            $"insights/reports{{/id}}{{?skip,take}}");

        public string Get => routeBuilder.RouteForApi("insights/reports/{id}");

        public string GetMany => routeBuilder.RouteForApi(
            $"insights/reports{{?skip,take}}");
     
        /// <summary>
        /// cb is an optional query variable here, which the caller supplies, unlike the literal key
        /// in IconRoutes.
        /// </summary>
        public string Logo => routeBuilder.RouteForApi(
            $"insights/reports/{{id}}/logo{{?cb}}");

    }
}

/*
 * Builds per-release defect routes; Index and Report produce identical strings.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct DefectRoutes
    {
        readonly RouteBuilder routeBuilder;

        public DefectRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;
        /// <summary>
        /// The doubled braces in the interpolated string emit a literal {id} template variable.
        /// </summary>
        public string Index => routeBuilder.RouteForApi($"releases/{{id}}/defects");

        public string Report => routeBuilder.RouteForApi($"releases/{{id}}/defects");
        public string Resolve => routeBuilder.RouteForApi($"releases/{{id}}/defects/resolve");
    }
}

/*
 * Supplies the one route for all tenant variables, optionally filtered by projectId in the query
 * string.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TenantVariableRoutes
    {
        readonly RouteBuilder routeBuilder;

        public TenantVariableRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }
        public string Template => routeBuilder.RouteForApi("tenantvariables/all{?projectId}");
    }
}

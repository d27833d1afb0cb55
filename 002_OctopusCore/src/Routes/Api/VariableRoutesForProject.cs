/*
 * Builds project-scoped variable routes through a ProjectScopedRoutes value rather than a
 * RouteBuilder: Get uses routes.Route and GetDatabaseVariables uses routes.BareProjectRoute, both
 * with the segment variables.
 */
using System.Linq.Expressions;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct VariableRoutesForProject
    {
        readonly ProjectScopedRoutes routes;

        public VariableRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }

        public string Get => routes.Route("variables");
        public string GetDatabaseVariables => routes.BareProjectRoute("variables");
    }
}

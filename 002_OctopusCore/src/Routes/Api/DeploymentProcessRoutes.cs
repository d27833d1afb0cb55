/*
 * Builds deployment process routes in two forms. The obsolete DeploymentProcessRoutes builds
 * top-level API templates through RouteBuilder. DeploymentProcessRoutesForProject resolves
 * relative paths through a ProjectScopedRoutes instance instead, so its paths carry no id or query
 * of their own beyond the template options. GitLinksHelper uses the project-scoped form.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    [Obsolete("Please use DeploymentProcessRoutesForProject instead.")]
    public readonly struct DeploymentProcessRoutes
    {
        readonly RouteBuilder routeBuilder;
        public DeploymentProcessRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("deploymentprocesses{/id}{?skip,take,ids}");

        /// <summary>
        /// This is the Template path without its query variables, so an expanded snapshot URI never
        /// carries paging parameters.
        /// </summary>
        public string GetSnapshot => routeBuilder.RouteForApi("deploymentprocesses{/id}");
        public string GetSnapshotTemplate => routeBuilder.RouteForApi("deploymentprocesses/{id}/template{?channel,releaseId}");
        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("deploymentprocesses{?skip,take,ids}");
    }

    /// <summary>
    /// Holds ProjectScopedRoutes, and each property hands it a relative path to scope under the
    /// project.
    /// </summary>
    public readonly struct DeploymentProcessRoutesForProject
    {
        readonly ProjectScopedRoutes _routes;
        
        public DeploymentProcessRoutesForProject(ProjectScopedRoutes routes)
        {
            _routes = routes;
        }

        public string Get => _routes.Route("deploymentprocesses");
        public string GetTemplatedProject => _routes.Route("template/deploymentprocesses");
        public string GetValidation => _routes.Route("deploymentprocesses/validate");
        /// <summary>
        /// channel and releaseId are optional query variables appended to the scoped template path.
        /// </summary>
        public string GetTemplate => _routes.Route("deploymentprocesses/template{?channel,releaseId}");
    }
}

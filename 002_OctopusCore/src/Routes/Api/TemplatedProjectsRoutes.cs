using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Unlike the other route types here, DeploymentProcess is built by RouteBuilder.Route from
    /// ~/api, spaces and this builder's space id, not by RouteForApi.
    /// </summary>
    public readonly struct TemplatedProjectsRoutes
    {
        readonly RouteBuilder routeBuilder;

        public TemplatedProjectsRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        // This route is special, normally we'd like to avoid hardcoding routes servers and space ids, 
        // but because of the way this route is handled on the server we need to do this
        public string DeploymentProcess => RouteBuilder.Route("~/api", "spaces", routeBuilder.SpaceId?.Value, "projects/{projectId}/template/deploymentprocess");
    }
}

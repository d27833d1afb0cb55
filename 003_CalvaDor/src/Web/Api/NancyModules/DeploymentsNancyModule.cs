/*
 * Registers space-scoped deployment routes: a paged query, load by id, creation and deletion.
 * Listing goes through a custom query responder rather than Index. Deletion uses
 * DeleteOnBackground, the same helper the environments module uses for deletes.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Authorization;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class DeploymentsNancyModule : OctopusNancyModule
    {
        public DeploymentsNancyModule() : base(RouteScoping.Space)
        {
            // The default paging and the link template are chained here just as they are on Index
            // routes, but the rows come from DeploymentsQueryResponder.
            Get["/deployments"] = () => CustomQuery<Core.Resources.DeploymentResource, DeploymentsQueryResponder>()
                .WithDescription("Lists all of the deployments in the supplied Octopus Deploy Space, from projects, releases and environments accessible by the current user. The results will be sorted from most recent to least recent deployment.")
                .WithDefaultItemsPerPage()
                .WithLinkTemplate<DeploymentRoutes>(r => r.Index);
            Get["/deployments/{id}"] = () => Load<Deployment, Core.Resources.DeploymentResource>()
                .WithDescription("Gets a deployment by ID.");
            Post["/deployments"] = () => CustomAction<Core.Resources.DeploymentResource, DeploymentCreateAction>()
                .WithDescription("Creates a new deployment.");
            Delete["/deployments/{id}"] = () =>
                DeleteOnBackground<Deployment, Core.Resources.DeploymentResource>()
                    .WithDescription("Deletes a deployment.");
        }
    }
}

/*
 * Registers space-scoped routes for deployment processes: load by id, a paged index, modification,
 * and a release template derived from a process. Load and Index read the DeploymentProcess model
 * and map it to DeploymentProcessResource. The PUT and template routes skip the generic helpers
 * and delegate to custom actions instead.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Authorization;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class DeploymentProcessesNancyModule : OctopusNancyModule
    {
        public DeploymentProcessesNancyModule() : base(RouteScoping.Space)
        {
            Get["/deploymentprocesses/{id}"] = () => Load<DeploymentProcess, Core.Resources.DeploymentProcessResource>()
                .WithDescription("Gets a deployment process by ID.");

            Get["/deploymentprocesses"] = () => Index<DeploymentProcess, Core.Resources.DeploymentProcessResource>()
                .WithDefaultItemsPerPage()
                .WithDescription("Lists all the deployment processes in the supplied Octopus Deploy Space, sorted by Id")
                .WithLinkTemplate<DeploymentProcessRoutes>(r => r.Index);

            // This route goes through DeploymentProcessUpdateAction rather than the generic Modify
            // helper that the environments module uses for its PUT.
            Put["/deploymentprocesses/{id}"] = () => CustomAction<Core.Resources.DeploymentProcessResource, DeploymentProcessUpdateAction>()
                .WithDescription("Modifies a deployment process. Only allowed for deployment processes owned by a project (cannot be used to change the deployment process owned by a release).");
            Get["/deploymentprocesses/{id}/template"] = () => CustomAction<Core.Resources.ReleaseTemplateResource, ReleaseTemplateAction>()
                .WithDescription("Gets all of the information necessary for creating or editing a release using this deployment process.");
        }
    }
}

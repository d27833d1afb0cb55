/*
 * Builds the deployment process resource for a project created from a template. It tags the
 * resource with the template slug supplied by the caller and maps each V1 step through the step
 * creator. Links follow the v1 pattern, except that an editable process's Self link uses the
 * templated-project route. A frozen process links to the space's snapshot routes without
 * Validation.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using Octopus.Core.Routes;
using Octopus.Core.Util;

namespace Octopus.Core.Mapping.Mappings.Projects
{
    /// <summary>
    /// Same mapping as the v1 process mapper, apart from the resource type, the template slug and
    /// the editable Self route.
    /// </summary>
    public class CreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess : ICreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess
    {
        readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

        public CreateTemplatedProjectDeploymentProcessResourceFromDeploymentProcess(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
        {
            this.stepResourceCreator = stepResourceCreator;
        }

        /// <summary>
        /// The caller supplies templateSlug, since it is not read from the process here and is
        /// passed straight into the resource constructor.
        /// </summary>
        public TemplatedProjectDeploymentProcessResource Create(DeploymentProcess source, ProjectTemplateSlug templateSlug)
        {
            var metadata = source.GetMetadata();
            var deploymentProcessResource = new TemplatedProjectDeploymentProcessResource(
                templateSlug)
            {
                Id = source.Id.ToLegacyStringId(),
                Version = source.Version,
                SpaceId = source.SpaceId,
                ProjectId = source.ProjectId,
                LastModifiedOn = metadata.LastModifiedOn,
                LastModifiedBy = metadata.LastModifiedBy,
            };
            // Steps are mapped in the order GetV1Steps yields them, each through the step creator.
            deploymentProcessResource.Steps.ReplaceAll(source.GetV1Steps().Select(s => stepResourceCreator.Create(s)));

            // All links share this id value, the legacy string form of the process id, and the
            // project route provider is already bound to the project path.
            var values = new { id = source.Id.ToLegacyStringId() };
            var routeBuilder = Route.Api.ForSpace(source.SpaceId);
            var projectRouteProvider = routeBuilder.ForProject(source.ProjectPath);
            // A frozen snapshot uses space-level snapshot routes and gets no Validation link.
            if (source.IsFrozen)
            {
                deploymentProcessResource.Links = LinkCollection.Self(UrlTemplate.Resolve(routeBuilder.DeploymentProcesses.GetSnapshot, values))
                    .Add("Project", UrlTemplate.Resolve(projectRouteProvider.Get, new { }))
                    .Add("Template", UrlTemplate.ResolvePartial(routeBuilder.DeploymentProcesses.GetSnapshotTemplate, values));
            }
            else
            {
                // Only Self differs from the plain process mapper, pointing at
                // GetTemplatedProject, while Template and Validation still use the ordinary
                // project process routes.
                deploymentProcessResource.Links = LinkCollection.Self(UrlTemplate.Resolve(projectRouteProvider.DeploymentProcess.GetTemplatedProject, values))
                    .Add("Project", UrlTemplate.Resolve(projectRouteProvider.Get, new { }))
                    .Add("Template", UrlTemplate.ResolvePartial(projectRouteProvider.DeploymentProcess.GetTemplate, values))
                    .Add("Validation", UrlTemplate.ResolvePartial(projectRouteProvider.DeploymentProcess.GetValidation, values));
            }

            return deploymentProcessResource;
        }
    }
}

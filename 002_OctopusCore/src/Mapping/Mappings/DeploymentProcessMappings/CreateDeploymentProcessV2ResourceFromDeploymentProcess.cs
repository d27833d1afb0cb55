/*
 * Builds the V2 deployment process resource. Its steps are the process's ordered elements, each
 * converted with the step creator. Identity and audit fields and the link set follow the same
 * rules as the v1 mapper. A frozen process links to the space's snapshot routes without
 * Validation. An editable process links to project-scoped routes with Validation.
 */
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings
{
    /// <summary>
    /// Differs from the v1 mapper only in how Steps is filled, using ordered process elements
    /// rather than V1 steps.
    /// </summary>
    public class CreateDeploymentProcessV2ResourceFromDeploymentProcess : ICreateDeploymentProcessV2ResourceFromDeploymentProcess
    {
        readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

        public CreateDeploymentProcessV2ResourceFromDeploymentProcess(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
        {
            this.stepResourceCreator = stepResourceCreator;
        }

        /// <summary>
        /// Metadata supplies the last-modified time and author, while Id, Version, SpaceId and
        /// ProjectId are read from the process itself.
        /// </summary>
        public DeploymentProcessV2Resource Create(DeploymentProcess source)
        {
            var metadata = source.GetMetadata();
            var deploymentProcessResource = new DeploymentProcessV2Resource
            {
                Id = source.Id.ToLegacyStringId(),
                Version = source.Version,
                SpaceId = source.SpaceId,
                ProjectId = source.ProjectId,
                LastModifiedOn = metadata.LastModifiedOn,
                LastModifiedBy = metadata.LastModifiedBy,
            };
            // Each ordered element converts itself through ToProcessElementResource. The step
            // creator is passed in so that elements which are deployment steps get mapped with
            // their actions, and order follows GetOrderedProcessElements.
            deploymentProcessResource.Steps.ReplaceAll(source.GetOrderedProcessElements().Select(e => e.ToProcessElementResource(stepResourceCreator)));

            // All links share this id value, the legacy string form of the process id.
            var values = new { id = source.Id.ToLegacyStringId() };
            var routeBuilder = Route.Api.ForSpace(source.SpaceId);
            // The project route provider is already bound to the project path, so the Project link
            // needs no values.
            var projectRouteProvider = routeBuilder.ForProject(source.ProjectPath);
            // A frozen snapshot gets snapshot routes and no Validation link, while an editable
            // process gets project routes and Validation.
            if (source.IsFrozen)
            {
                deploymentProcessResource.Links = LinkCollection.Self(UrlTemplate.Resolve(routeBuilder.DeploymentProcesses.GetSnapshot, values))
                    .Add("Project", UrlTemplate.Resolve(projectRouteProvider.Get, new { }))
                    .Add("Template", UrlTemplate.ResolvePartial(routeBuilder.DeploymentProcesses.GetSnapshotTemplate, values));
            }
            else
            {
                // Template and Validation use ResolvePartial, while Self and Project use Resolve.
                deploymentProcessResource.Links = LinkCollection.Self(UrlTemplate.Resolve(projectRouteProvider.DeploymentProcess.Get, values))
                    .Add("Project", UrlTemplate.Resolve(projectRouteProvider.Get, new { }))
                    .Add("Template", UrlTemplate.ResolvePartial(projectRouteProvider.DeploymentProcess.GetTemplate, values))
                    .Add("Validation", UrlTemplate.ResolvePartial(projectRouteProvider.DeploymentProcess.GetValidation, values));
            }
            return deploymentProcessResource;
        }
    }
}

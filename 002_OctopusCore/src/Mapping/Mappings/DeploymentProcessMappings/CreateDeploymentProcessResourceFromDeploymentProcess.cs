/*
 * Builds the v1 deployment process resource. It copies identity and audit fields from the process
 * metadata, maps each V1 step through the step creator and adds a set of links. A frozen process
 * gets links under the space's snapshot routes and no Validation link. An editable process gets
 * project-scoped process routes plus Validation. Both cases share a Project link.
 */
using System;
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
    /// Produces the v1 shape, whose Steps hold only deployment steps. The V2 mapper maps ordered
    /// process elements instead.
    /// </summary>
    public class CreateDeploymentProcessResourceFromDeploymentProcess : ICreateDeploymentProcessResourceFromDeploymentProcess
    {
        private readonly ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator;

        public CreateDeploymentProcessResourceFromDeploymentProcess(ICreateDeploymentStepResourceFromDeploymentStep stepResourceCreator)
        {
            this.stepResourceCreator = stepResourceCreator;
        }

        /// <summary>
        /// Version, SpaceId and ProjectId come from the process itself, while LastModifiedOn and
        /// LastModifiedBy come from its metadata.
        /// </summary>
        public DeploymentProcessResource Create(DeploymentProcess source)
        {
            var metadata = source.GetMetadata();
            var deploymentProcessResource = new DeploymentProcessResource
            {
                Id = source.Id.ToLegacyStringId(),
                Version = source.Version,
                SpaceId = source.SpaceId,
                ProjectId = source.ProjectId,
                LastModifiedOn = metadata.LastModifiedOn,
                LastModifiedBy = metadata.LastModifiedBy,
            };
            // Steps are mapped in the order GetV1Steps yields them, with each action mapped inside
            // its step by the step creator.
            deploymentProcessResource.Steps.ReplaceAll(source.GetV1Steps().Select(s => stepResourceCreator.Create(s)));

            // Every link is filled from this single id value, the legacy string form of the
            // process id.
            var values = new { id = source.Id.ToLegacyStringId() };
            var routeBuilder = Route.Api.ForSpace(source.SpaceId);
            // The project route provider is already bound to the project path, which is why the
            // Project link is resolved with an empty value object.
            var projectRouteProvider = routeBuilder.ForProject(source.ProjectPath);
            // A frozen process is a snapshot, so its Self and Template links use the space-level
            // snapshot routes and it gets no Validation link.
            if (source.IsFrozen)
            {
                // Template uses ResolvePartial, while Self and Project use Resolve.
                deploymentProcessResource.Links = LinkCollection.Self(UrlTemplate.Resolve(routeBuilder.DeploymentProcesses.GetSnapshot, values))
                    .Add("Project", UrlTemplate.Resolve(projectRouteProvider.Get, new { }))
                    .Add("Template", UrlTemplate.ResolvePartial(routeBuilder.DeploymentProcesses.GetSnapshotTemplate, values));
            }
            else
            {
                // An editable process links to its project-scoped routes and additionally exposes
                // Validation, resolved partially like Template.
                deploymentProcessResource.Links = LinkCollection.Self(UrlTemplate.Resolve(projectRouteProvider.DeploymentProcess.Get, values))
                    .Add("Project", UrlTemplate.Resolve(projectRouteProvider.Get, new { }))
                    .Add("Template", UrlTemplate.ResolvePartial(projectRouteProvider.DeploymentProcess.GetTemplate, values))
                    .Add("Validation", UrlTemplate.ResolvePartial(projectRouteProvider.DeploymentProcess.GetValidation, values));
            }

            return deploymentProcessResource;
        }
    }
}

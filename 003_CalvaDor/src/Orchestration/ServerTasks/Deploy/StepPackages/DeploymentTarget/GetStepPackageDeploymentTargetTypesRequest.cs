/*
 * Answers a mediator request for the step-package deployment target types the server offers,
 * returning one resource per target type. The handler reads the registry's deployment targets and
 * keeps only StepPackageDeploymentTargetTypeProvider entries. It groups them by target type id and
 * keeps the provider with the highest semantic version in each group. Each kept provider becomes a
 * resource with its display data and with UI, logo and schema links built from the same id and
 * version, so the links point at the version that is listed.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources.StepPackages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Versioning.Semver;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget
{
    /// <summary>
    /// Carries no fields; the request only asks for the full current list.
    /// </summary>
    [MessageContract]
    public class GetStepPackageDeploymentTargetTypesRequest : IRequest<GetStepPackageDeploymentTargetTypesRequest, GetStepPackageDeploymentTargetTypesResponse>, ISystemScoped
    {
    }

    [MessageContract]
    public class GetStepPackageDeploymentTargetTypesResponse
    {
        /// <summary>
        /// The handler passes an immutable list here, so calling Add or Remove on that list through
        /// the ICollection interface throws NotSupportedException.
        /// </summary>
        public GetStepPackageDeploymentTargetTypesResponse(ICollection<StepPackageDeploymentTargetTypeResource> deploymentTargetTypeResources)
        {
            DeploymentTargetTypeResources = deploymentTargetTypeResources;
        }

        [Required]
        public ICollection<StepPackageDeploymentTargetTypeResource> DeploymentTargetTypeResources { get; set; }
    }

    public class GetStepPackageDeploymentTargetTypesRequestHandler : IHandleRequest<GetStepPackageDeploymentTargetTypesRequest, GetStepPackageDeploymentTargetTypesResponse>
    {
        private readonly IStepPackageDeploymentTargetRegistry registry;

        public GetStepPackageDeploymentTargetTypesRequestHandler(IStepPackageDeploymentTargetRegistry registry)
        {
            this.registry = registry;
        }

        public async Task<GetStepPackageDeploymentTargetTypesResponse> Handle(GetStepPackageDeploymentTargetTypesRequest request,
                                                                              CancellationToken cancellationToken)
        {
            // Nothing here awaits real work: the list is built synchronously and wrapped in a
            // completed task. An empty registry, or one with no step-package providers, yields an
            // empty list.
            return await Task.FromResult(new GetStepPackageDeploymentTargetTypesResponse(
                                             registry.DeploymentTargets.OfType<StepPackageDeploymentTargetTypeProvider>()
                                                     .GroupBy(provider => provider.DeploymentTargetType.Id)
                                                     .Select(group =>
                                                     {
                                                         // Versions are compared as parsed semantic versions,
                                                         // not as strings: for providers at "1.2.0" and
                                                         // "1.10.0" the maximum is 1.10.0, where an ordinal
                                                         // string comparison would pick 1.2.0.
                                                         var maxVersion = group.Max(provider => SemVerFactory.Parse(provider.Version));
                                                         // The winner is found again by matching each Version
                                                         // string against the string form of the maximum, and
                                                         // the first provider whose text equals it is
                                                         // returned.
                                                         return group.First(provider => provider.Version == maxVersion.ToString());
                                                     }
                                                     )
                                                     .Select(targetTypeProvider => new StepPackageDeploymentTargetTypeResource
                                                     {
                                                         Id = targetTypeProvider.DeploymentTargetType.Id,
                                                         Name = targetTypeProvider.DeploymentTargetType.DisplayName,
                                                         Description = targetTypeProvider.Description,
                                                         Version = targetTypeProvider.Version,
                                                         Categories = targetTypeProvider.Categories.ToList(),
                                                         Prerelease = targetTypeProvider.Prerelease,
                                                         Links = LinksForDeploymentTargets(targetTypeProvider)
                                                     })
                                                     .ToImmutableList()));
        }

        /// <summary>
        /// Builds the three links under /api/steps/deploymenttargets/{id}/{version}/; for id "x" at
        /// version "1.0.0" the UI link is /api/steps/deploymenttargets/x/1.0.0/ui.js.
        /// </summary>
        private static LinkCollection LinksForDeploymentTargets(StepPackageDeploymentTargetTypeProvider deploymentTargetTypeProvider)
        {
            return new LinkCollection()
                   .Add("UI", (Href)$"/api/steps/deploymenttargets/{deploymentTargetTypeProvider.DeploymentTargetType.Id}/{deploymentTargetTypeProvider.Version}/ui.js")
                   .Add("Logo", (Href)$"/api/steps/deploymenttargets/{deploymentTargetTypeProvider.DeploymentTargetType.Id}/{deploymentTargetTypeProvider.Version}/logo")
                   .Add("Schema", (Href)$"/api/steps/deploymenttargets/{deploymentTargetTypeProvider.DeploymentTargetType.Id}/{deploymentTargetTypeProvider.Version}/schema");
        }
    }
}

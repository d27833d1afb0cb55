/*
 * Declares an async builder of a string identifier from space, project, environment, optional
 * tenant and release version, and also holds the JWT claim name used for a release version.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Model.Toggles
{
    public interface IFeatureToggleClientIdentifierCreator
    {
        Task<string> Create(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId? tenantId, OctopusVersion releaseVersion, CancellationToken cancellationToken);
    }

    public static class OctopusJwtClaimNames
    {
        public const string ReleaseVersion = "release_version";
    }
}

/*
 * Builds, asynchronously and cancellably, a string identifying a feature-toggle client from a
 * space, project, environment, tenant and release version.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Model.FeatureToggles;

public interface IFeatureToggleClientIdentifierCreator
{
    Task<string> Create(
        SpaceId spaceId, 
        ProjectId projectId, 
        DeploymentEnvironmentId environmentId, 
        TenantId tenantId, 
        OctopusVersion releaseVersion,
        CancellationToken cancellationToken);
}

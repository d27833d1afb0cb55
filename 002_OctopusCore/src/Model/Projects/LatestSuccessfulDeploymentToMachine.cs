/*
 * Immutable record naming, by typed ids, the project, release, environment, tenant and space of a
 * machine's latest successful deployment.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects;

public record LatestSuccessfulDeploymentToMachine(string Id, ProjectId ProjectId, ReleaseId ReleaseId, DeploymentEnvironmentId EnvironmentId, TenantId TenantId, SpaceId SpaceId, string MachineId);

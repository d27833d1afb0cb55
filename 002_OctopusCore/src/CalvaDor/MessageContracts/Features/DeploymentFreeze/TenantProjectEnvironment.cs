using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze;

/// <summary>
/// One tenant scope of a deployment freeze: the freeze applies to this tenant's deployments of the
/// project to the environment. Two scopes with the same three ids are equal.
/// </summary>
public record TenantProjectEnvironment(TenantId TenantId, ProjectId ProjectId, DeploymentEnvironmentId EnvironmentId);

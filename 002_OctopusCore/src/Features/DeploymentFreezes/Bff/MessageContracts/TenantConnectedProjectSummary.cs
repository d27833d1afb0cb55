/*
 * Pairs a tenant ID with a project summary and a deployment freeze environment detail; each value
 * is taken from the primary constructor and can be reassigned through its property.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;

public class TenantConnectedProjectSummary(
    TenantId tenantId,
    GetAllProjectSummariesAcrossAllSpacesBffResponse.ProjectSummary project,
    DeploymentFreezeDetailEnvironment environment
)
{
    public TenantId TenantId { get; set; } = tenantId;
    public GetAllProjectSummariesAcrossAllSpacesBffResponse.ProjectSummary Project { get; set; } = project;
    public DeploymentFreezeDetailEnvironment Environment { get; set; } = environment;
}

/*
 * Holds a tenant ID and a project ID as plain strings, set from the primary constructor and
 * settable afterwards.
 */
namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;

public class TenantProject(
    string tenantId,
    string projectId
)
{
    public string TenantId { get; set; } = tenantId;
    public string ProjectId { get; set; } = projectId;
}

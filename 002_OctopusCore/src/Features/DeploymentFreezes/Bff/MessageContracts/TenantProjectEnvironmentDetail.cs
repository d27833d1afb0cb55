/*
 * Links a tenant ID and a project ID to a deployment freeze environment detail. Newtonsoft.Json
 * uses the parameterless constructor, so deserialisation creates an empty instance and fills the
 * settable properties. Code creates filled instances through the three-argument constructor.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
public class TenantProjectEnvironmentDetail
{
    [Newtonsoft.Json.JsonConstructor]
    public TenantProjectEnvironmentDetail()
    {
    }

    public TenantProjectEnvironmentDetail(TenantId tenantId, ProjectId projectId,
        DeploymentFreezeDetailEnvironment environment)
    {
        TenantId = tenantId;
        ProjectId = projectId;
        Environment = environment;
    }

    public TenantId TenantId { get; set; }
    public ProjectId ProjectId { get; set; }
    public DeploymentFreezeDetailEnvironment Environment { get; set; }
}

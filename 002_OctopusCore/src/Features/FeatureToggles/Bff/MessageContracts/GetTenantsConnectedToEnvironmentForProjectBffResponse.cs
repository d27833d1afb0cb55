/*
 * Response contract for connected tenants: an array of detail records, each pairing one tenant's
 * ID and name with the project and environment it was matched on.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;

[MessageContract]
public class GetTenantsConnectedToEnvironmentForProjectBffResponse
{
    protected GetTenantsConnectedToEnvironmentForProjectBffResponse()
    {
    }

    public GetTenantsConnectedToEnvironmentForProjectBffResponse(TenantProjectEnvironmentDetail[] tenants)
    {
        Tenants = tenants;
    }

    [Required]
    public TenantProjectEnvironmentDetail[] Tenants { get; set; }
}

/// <summary>
/// One tenant's row in the response. In the handler here, ProjectId and EnvironmentId repeat the
/// request's values, so all rows in one response carry the same pair.
/// </summary>
public class TenantProjectEnvironmentDetail
{
    /// <summary>
    /// Leaves every property null.
    /// </summary>
    protected TenantProjectEnvironmentDetail()
    {
    }

    public TenantProjectEnvironmentDetail(TenantId tenantId, string name, ProjectId projectId, DeploymentEnvironmentId environmentId)
    {
        TenantId = tenantId;
        Name = name;
        ProjectId = projectId;
        EnvironmentId = environmentId;
    }

    [Required]
    public TenantId TenantId { get; set; }

    [Required]
    public string Name { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }
}

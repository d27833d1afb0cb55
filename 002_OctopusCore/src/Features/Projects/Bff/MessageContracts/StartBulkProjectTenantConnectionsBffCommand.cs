/*
 * Command contract that connects several tenants to one project in a space, each tenant with its
 * own set of deployment environments. Its declared response type is
 * StartBulkProjectTenantConnectionsBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class StartBulkProjectTenantConnectionsBffCommand : ICommand<StartBulkProjectTenantConnectionsBffCommand, StartBulkProjectTenantConnectionsBffResponse>
{
    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    /// <summary>
    /// Each entry pairs a tenant with the environments it should be connected to for this project.
    /// </summary>
    [Required]
    public NewTenantEnvironments[] TenantEnvironments { get; set; }

    public StartBulkProjectTenantConnectionsBffCommand(SpaceId spaceId, ProjectId projectId, NewTenantEnvironments[] tenantEnvironments)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        TenantEnvironments = tenantEnvironments;
    }
}

/// <summary>
/// Per-tenant item in the command. It has no parameterless constructor, so it is built through the
/// constructor that takes the tenant and its environments.
/// </summary>
public class NewTenantEnvironments
{
    public NewTenantEnvironments(TenantId tenantId, ReadOnlyReferenceCollection<DeploymentEnvironmentId> environments)
    {
        TenantId = tenantId;
        Environments = environments;
    }

    [Required]
    public TenantId TenantId { get; set; }

    [Required]
    public ReadOnlyReferenceCollection<DeploymentEnvironmentId> Environments { get; set; }
}

/*
 * Request asking about missing variables for tenants in a space, carrying lists of tenant, project
 * and environment ids. The lists start empty through their initializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsMissingVariablesBffRequest
    : IRequest<GetTenantsMissingVariablesBffRequest, GetTenantsMissingVariablesBffResponse>
{
    /// <summary>
    /// The protected constructor leaves SpaceId unset, but the three lists are still initialized
    /// empty.
    /// </summary>
    protected GetTenantsMissingVariablesBffRequest()
    {
    }

    public GetTenantsMissingVariablesBffRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required] public SpaceId SpaceId { get; set; }

    [Required]
    public List<TenantId> TenantIds { get; set; } = new();

    [Required]
    public List<ProjectId> ProjectIds { get; set; } = new();

    [Required]
    public List<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

    /// <summary>
    /// This defaults to true, so details are requested unless a caller turns them off.
    /// </summary>
    [Optional]
    public bool IncludeDetails { get; set; } = true;
}

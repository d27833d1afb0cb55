// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// The rolled-up live status of a project in one environment, untenanted or for one tenant; TenantId is
/// bound on the tenant route only.
/// </summary>
public class GetLiveStatusRollupBffRequest : IRequest<GetLiveStatusRollupBffRequest, GetLiveStatusRollupBffResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;

    public TenantId? TenantId { get; set; }
}

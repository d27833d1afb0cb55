// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// The live status shown on one project's dashboard.
/// </summary>
public class GetProjectDashboardLiveStatusBffRequest : IRequest<GetProjectDashboardLiveStatusBffRequest, GetProjectDashboardLiveStatusBffResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;
}

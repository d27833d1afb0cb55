// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// The live status shown on the projects dashboard of a space.
/// </summary>
public class GetProjectsDashboardLiveStatusBffRequest : IRequest<GetProjectsDashboardLiveStatusBffRequest, GetProjectsDashboardLiveStatusBffResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}

// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts;

namespace Octopus.Observability.MessageContracts.Features.ContainerLogs;

/// <summary>
/// The container logs gathered so far in a logs session begun by BeginContainerLogsSession.
/// </summary>
public class GetContainerLogsRequest : IRequest<GetContainerLogsRequest, GetContainerLogsResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public string SessionId { get; set; } = null!;
}

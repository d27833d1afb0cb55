// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts;

namespace Octopus.Observability.MessageContracts.Features.Events;

/// <summary>
/// The resource events gathered so far in an events session begun by BeginResourceEventsSession.
/// </summary>
public class GetResourceEventsRequest : IRequest<GetResourceEventsRequest, GetResourceEventsResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public string SessionId { get; set; } = null!;
}

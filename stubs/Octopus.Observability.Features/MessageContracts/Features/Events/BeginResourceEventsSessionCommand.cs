// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts;

namespace Octopus.Observability.MessageContracts.Features.Events;

/// <summary>
/// Begins a resource events session in a space; its answer names the session to read from.
/// </summary>
public class BeginResourceEventsSessionCommand : ICommand<BeginResourceEventsSessionCommand, BeginResourceEventsSessionResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}

/*
 * An immutable published message announcing a new team. It always holds the team id and may hold a
 * space id. The Optional and Required attributes mark which of the two may be left out.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Resources.Teams.Events;

/// <summary>
/// The space id is null for a system team.
/// </summary>
[MessageContract]
public class TeamCreatedEvent : IEvent
{
    public TeamCreatedEvent(SpaceId? spaceId, TeamId teamId)
    {
        SpaceId = spaceId;
        TeamId = teamId;
    }

    [Optional]
    public SpaceId? SpaceId { get; }

    [Required]
    public TeamId TeamId { get; }
}

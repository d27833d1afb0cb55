/*
 * An event message holding a team id and an optional space id, both fixed when the object is built
 * and read-only afterwards.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Resources.Teams.Events;

/// <summary>
/// Built through Create; the space id is null for a system team.
/// </summary>
[MessageContract]
public class TeamDeletedEvent : IEvent
{
    /// <summary>
    /// Private, so callers use Create; the JsonConstructor attribute still lets Newtonsoft.Json
    /// call it when deserializing, matching parameters to properties by name.
    /// </summary>
    [JsonConstructor]
    TeamDeletedEvent(SpaceId? spaceId, TeamId teamId)
    {
        SpaceId = spaceId;
        TeamId = teamId;
    }

    [Optional]
    public SpaceId? SpaceId { get; }

    [Required]
    public TeamId TeamId { get; }

    public static TeamDeletedEvent Create(SpaceId? spaceId, TeamId teamId) => new(spaceId, teamId);
}

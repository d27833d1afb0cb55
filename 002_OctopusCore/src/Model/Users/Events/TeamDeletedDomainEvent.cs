/*
 * Domain event for a deleted team, built from a space id and a team id rather than from a Team
 * object; ToApiEvent forwards both ids unchanged to TeamDeletedEvent.Create.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Teams.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Model.Users.Events;

public class TeamDeletedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public TeamDeletedDomainEvent(SpaceId spaceId, TeamId teamId)
    {
        SpaceId = spaceId;
        TeamId = teamId;
    }

    public SpaceId SpaceId { get; }
    public TeamId TeamId { get; }

    public IEvent ToApiEvent()
    {
        return TeamDeletedEvent.Create(SpaceId, TeamId);
    }
}

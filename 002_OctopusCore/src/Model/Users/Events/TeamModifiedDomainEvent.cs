/*
 * Domain event for a modified team; ToApiEvent calls TeamModifiedEvent.Create with the team's
 * SpaceId and its Id converted by ToTeamId.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Teams.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Model.Users.Events;

public class TeamModifiedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public TeamModifiedDomainEvent(Team team)
    {
        Team = team;
    }

    public Team Team { get; }

    public IEvent ToApiEvent()
    {
        return TeamModifiedEvent.Create(Team.SpaceId, Team.Id.ToTeamId());
    }
}

/*
 * Domain event for a created team; ToApiEvent emits a TeamCreatedEvent with the team's SpaceId and
 * its Id converted through ToTeamId.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Resources.Teams.Events;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Model.Users.Events;

public class TeamCreatedDomainEvent : IDomainEvent, IMapToApiEvent
{
    public TeamCreatedDomainEvent(Team team)
    {
        Team = team;
    }

    public Team Team { get; }

    public IEvent ToApiEvent()
    {
        return new TeamCreatedEvent(Team.SpaceId, Team.Id.ToTeamId());
    }
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Extensibility.Actions.HostServices.Users;

/// <summary>
/// Expands teams into the users who belong to them, for the steps and notifications that email a team.
/// </summary>
public interface ITeamMembershipProvider
{
    Task<IEnumerable<IUser>> ExpandUsersForTeams(IEnumerable<TeamId> teamIds, CancellationToken cancellationToken);
}

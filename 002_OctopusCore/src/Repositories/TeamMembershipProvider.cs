/*
 * Turns a set of team IDs into the active users who belong to those teams, either as listed
 * members or through an external security group attached to a team. The teams are loaded once, and
 * then every active user is tested against both criteria in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure;
using Octopus.Data.Model.User;
using Octopus.Extensibility.Actions.HostServices.Users;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Repositories;

public class TeamMembershipProvider : ITeamMembershipProvider
{
    readonly IOctopusTeamRepository octopusTeamRepository;
    readonly IOctopusUserStore userStore;

    public TeamMembershipProvider(IOctopusTeamRepository octopusTeamRepository, IOctopusUserStore userStore)
    {
        this.octopusTeamRepository = octopusTeamRepository;
        this.userStore = userStore;
    }

    public async Task<IEnumerable<IUser>> ExpandUsersForTeams(IEnumerable<TeamId> teamIds, CancellationToken cancellationToken)
    {
        var teams = await octopusTeamRepository.GetByIds(new ReferenceCollection<TeamId>(teamIds), cancellationToken);

        // Group IDs compare case-insensitively, and Overlaps uses this set's comparer, so a team
        // group "Admins" matches a user group "admins".
        var externalSecurityGroupIdsFromTeams = new HashSet<string>(teams.SelectMany(t => t.TeamExternalSecurityGroups.Select(x => x.GroupId)), StringComparer.OrdinalIgnoreCase);
        var users = userStore.GetAllActive();
        var directlyAssignedUserIds = new ReferenceCollection<UserId>(teams.SelectMany(t => t.TeamMembers.Select(tm => tm.UserId)).Distinct());

        // A user who is listed directly and also matched through a group appears once, because
        // each user is tested once. ToArray fixes the result before it is returned.
        return users.Where(u => directlyAssignedUserIds.Contains(((Octopus.Data.Model.IId<UserId>)u).Id) || externalSecurityGroupIdsFromTeams.Overlaps(u.GetSecurityGroups())).ToArray();
    }
}

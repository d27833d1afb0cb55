/*
 * Records how one user belongs to one team in a space. The record keeps two separate facts:
 * whether the user is listed directly as a member, and which of the team's external security
 * groups the user is also in. The two adapter constructors map a team read model or a team
 * resource onto the main constructor. A user can be both directly assigned and matched through
 * groups.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources;

public class TeamMembership
{
    public TeamMembership() { } // For Newtonsoft.Json

    public TeamMembership(IUser user, string teamId, string teamName, IEnumerable<NamedReferenceItem> externalSecurityGroups, IEnumerable<UserId> memberUserIds, SpaceId spaceId)
    {
        UserId = user.Id;
        TeamId = teamId;
        TeamName = teamName;
        // The user's groups go into a hash set so each team group is checked in constant time.
        var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());
        // Only team groups whose Id the user also has are kept, in team order. Example: team
        // groups g1, g2 and user groups g2, g3 leave only g2.
        ExternalSecurityGroups = externalSecurityGroups.Where(e => userExternalGroups.Contains(e.Id)).ToArray();
        // This is a linear scan of the member ids. Group-based membership does not count here.
        IsDirectlyAssigned = memberUserIds.Contains(user.Id);
        SpaceId = spaceId;
    }

    public TeamMembership(IUser user, TeamReadModel team)
        : this(user, team.Id, team.Name, team.TeamExternalSecurityGroups.Select(g => new NamedReferenceItem(g.GroupId, g.DisplayName, g.DisplayIdAndName)), team.TeamMembers.Select(tm => tm.UserId), team.SpaceId)
    {
    }

    public TeamMembership(IUser user, TeamResource team)
        : this(user, team.Id, team.Name, team.ExternalSecurityGroups, team.MemberUserIds, team.SpaceId)
    {
    }

    public UserId UserId { get; set; }
    public string TeamId { get; set; }
    public string TeamName { get; set; }
    public bool IsDirectlyAssigned { get; set; }
    public NamedReferenceItem[] ExternalSecurityGroups { get; set; }
    public SpaceId SpaceId { get; set; }

}

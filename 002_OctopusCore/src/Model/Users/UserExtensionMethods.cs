/*
 * Decides which teams a user belongs to, either by direct membership or by sharing an external
 * security group with a team. It also answers the same question for a single team, given either as
 * member ids and groups or as a team resource.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users
{
    public static class UserExtensionMethods
    {
        public static IEnumerable<string> FilterToTeamIdsUserIsMemberOf(this IUser user, IEnumerable<Team> allTeams)
        {
            return user.FilterToTeamsUserIsMemberOf(allTeams).Select(e => e.Id);
        }

        public static IEnumerable<Team> FilterToTeamsUserIsMemberOf(this IUser user, IEnumerable<Team> allTeams)
        {
            // The user's groups are built into a set once per call, before the deferred Where
            // below runs, so each team test is a set lookup.
            var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());

            return allTeams.Where(t =>
                    t.ContainsMember(user) ||
                    userExternalGroups.Overlaps(t.TeamExternalSecurityGroups.Select(e => e.GroupId)))
                ;
        }

        public static bool IsTeamMember(
            this IUser user,
            IEnumerable<UserId> teamMemberUserIds,
            IEnumerable<NamedReferenceItem> teamExternalSecurityGroups)
        {
            if (teamMemberUserIds.Contains(((Octopus.Data.Model.IId<UserId>)user).Id))
            {
                return true;
            }

            // Matches when any of the user's groups equals the Id of a team group; e.g. user
            // groups {"g1"} and a team group with Id "g1" gives true.
            return new HashSet<string>(user.GetSecurityGroups())
                .Any(sg => teamExternalSecurityGroups.Any(esg => esg.Id == sg));
        }

        public static bool IsTeamMember(this IUser user, TeamResource team)
        {
            return user.IsTeamMember(team.MemberUserIds, team.ExternalSecurityGroups);
        }
    }
}

/*
 * Bridges planned access migrations and teams by adding members and security groups through
 * AddUsers.ToTeam.
 */
using System.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    static class TeamMembershipMigrationExtensionMethods
    {
        public static AccessMigration.Instance AddMembers(this AccessMigration.Instance m, TeamForLvsMigration sourceTeam, params UserForLvsMigration[] users)
        {
            // Only those groups of the source team that a user belongs to are carried over. A
            // group shared by two users appears twice in the sequence passed on.
            return AddUsers.ToTeam(m, users.SelectMany(u => IntersectingSecurityGroups(u, sourceTeam)), users);
        }

        public static TeamForLvsMigration AddMembers(this TeamForLvsMigration team, AccessMigration.Instance am)
        {
            return AddUsers.ToTeam(team, am.ExternalSecurityGroups, am.Members);
        }

        public static NamedReferenceItemCollection IntersectingSecurityGroups(this UserForLvsMigration user, TeamForLvsMigration team)
        {
            var usersGroups = user.GetSecurityGroups();

            var intersect = new NamedReferenceItemCollection();
            // The result is a new collection; the team's own groups are left unchanged.
            intersect.AddRange(team.ExternalSecurityGroups.Where(sg => usersGroups.Contains(sg.Id)));

            return intersect;
        }
    }
}

/*
 * Appends users and external security groups to either an existing team or a planned
 * AccessMigration.Instance. Each overload changes the target in place and returns it so calls can
 * chain, and the first overload maps users to their IDs and hands off to the second.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.UpgradeScripts.LibraryVariableSets;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    static class AddUsers
    {
        public static TeamForLvsMigration ToTeam(TeamForLvsMigration team, NamedReferenceItemCollection securityGroups, IEnumerable<UserForLvsMigration> users)
        {
            return ToTeam(team, securityGroups, users.Select(m => m.Id));
        }
        
        public static TeamForLvsMigration ToTeam(TeamForLvsMigration team, NamedReferenceItemCollection securityGroups, IEnumerable<string> memberUserIds)
        {
            // AddRange appends without checking, so a user ID already on the team ends up listed
            // twice.
            team.MemberUserIds.AddRange(memberUserIds);
            team.ExternalSecurityGroups.AddRange(securityGroups);
            return team;
        }
        
        public static AccessMigration.Instance ToTeam(AccessMigration.Instance accessMigration, IEnumerable<NamedReferenceItem> securityGroups, params UserForLvsMigration[] users)
        {
            accessMigration.Members.AddRange(users);
            accessMigration.ExternalSecurityGroups.AddRange(securityGroups);
            return accessMigration;
        }
    }
}

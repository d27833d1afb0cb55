/*
 * Registers two lookups for scoped user roles: from a user role or a team, the query is narrowed
 * to scoped roles whose UserRoleId or TeamId equals that record's Id.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class ScopedUserRoleRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<UserRole, ScopedUserRole>(RelationshipIdentifier.UserRoleToScopedUserRole,
                (userRole, q) => q.Where(usr => usr.UserRoleId == userRole.Id));

            relationships.AddRelationship<Team, ScopedUserRole>(RelationshipIdentifier.TeamToScopedUserRole,
                (team, q) => q.Where(usr => usr.TeamId == team.Id));
        }
    }
}

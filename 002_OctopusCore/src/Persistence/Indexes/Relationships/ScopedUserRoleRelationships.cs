/*
 * Registers scoped user roles as linked to a user role and to a team. Each is filtered by a typed
 * expression that compares UserRoleId or TeamId with the given document's Id, not by raw SQL.
 */
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class ScopedUserRoleRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationship<UserRole, ScopedUserRole>(RelationshipIdentifier.UserRoleToScopedUserRole,
                    (userRole, query) => query.Where(usr => usr.UserRoleId == userRole.Id))
                .AddRelationship<Team, ScopedUserRole>(RelationshipIdentifier.TeamToScopedUserRole,
                    (team, query) => query.Where(usr => usr.TeamId == team.Id));
        }
    }
}

/*
 * Registers the documents that refer to a user. API keys are found by equality on their UserId
 * column, and teams by matching the user's id inside the pipe-delimited MemberUserIds column.
 */
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class UserRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<User, ApiKey>(RelationshipIdentifier.ApiKeyToUser,
                    (user, query) => query.Where("[UserId] = @id").Parameter("id", user.Id))
                .AddRelationship<User, Team>(RelationshipIdentifier.TeamToMember,
                    (user, query) => query.Where("[MemberUserIds] LIKE @docId").LikePipedParameter("docId", user.Id));
        }
    }
}

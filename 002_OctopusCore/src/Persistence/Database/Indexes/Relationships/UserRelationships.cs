/*
 * Registers the links from a user to documents that point at it, plus one link from a user session
 * to its PKCE verifiers. Each filter gets the principal and a query over the related type, and
 * keeps only the rows referring to that principal.
 */
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Security.Pkce;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class UserRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<User, ApiKey>(RelationshipIdentifier.ApiKeyToUser, (user, query) => query.Where(x => x.UserId == user.Id));
            // Membership is stored as a list on the team, so a team matches when any member's
            // UserId equals the user's Id.
            relationships.AddRelationship<User, ConfigurableTeam>(RelationshipIdentifier.TeamToMember, (user, query) => query.Where(x => x.TeamMembers.Select(member => member.UserId).Contains(user.Id)));
            relationships.AddRelationship<User, ServiceAccountOidcIdentity, Features.ServiceAccountOidcIdentities.MessageContracts.ServiceAccountOidcIdentityId>(
                RelationshipIdentifier.ServiceAccountOidcIdentityToUser, (user, query) => query.Where(x => x.ServiceAccountId == user.Id));
            relationships.AddRelationship<User, UserSession, Features.UserSessions.MessageContracts.UserSessionId>(RelationshipIdentifier.UserSessionToUser, (user, query) => query.Where(x => x.UserId == user.Id));
            // This link hangs off UserSession rather than User, so verifiers reach a user only
            // through that user's sessions.
            relationships.AddRelationship<UserSession, PkceCodeVerifier, PkceCodeVerifierId>(RelationshipIdentifier.PkceCodeVerifierToUserSession, (userSession, query) => query.Where(x => x.UserSessionId == userSession.Id));
        }
    }
}

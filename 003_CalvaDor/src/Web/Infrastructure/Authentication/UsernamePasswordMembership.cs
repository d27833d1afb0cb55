/*
 * Checks a username and password against User records from the relational store and returns the
 * matching user, or null when either check fails; external security group lookups always come back
 * empty.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class UsernamePasswordMembership : IMembership
    {
        readonly IRelationalStore relationalStore;

        public UsernamePasswordMembership(IRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;
        }

        public User ValidateCredentials(string username, string password)
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select))
            {
                var user = transaction
                    .Query<User>()
                    .Where("Username = @username").Parameter("username", username)
                    .First();

                // Unknown usernames and wrong passwords both end in null, so callers cannot tell
                // which check failed.
                if (user != null && user.ValidatePassword(password))
                {
                    return user;
                }

                return null;
            }

        }

        public IList<string> GetMemberExternalSecurityGroupIds(string username)
        {
            // Returns a new empty array each time, whatever username is given.
            return new string[0];
        }

        public IList<ExternalSecurityGroup> FindExternalSecurityGroups(string name)
        {
            return new ExternalSecurityGroup[0];
        }
    }
}

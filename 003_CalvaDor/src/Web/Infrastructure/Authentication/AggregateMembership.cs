/*
 * Presents several membership providers as one. Credential checks and principal lookups ask the
 * providers in constructor order and return the first non-null user. Group queries instead ask
 * every provider and join their results into one list.
 */
using System.Collections.Generic;
using System.Security.Principal;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class AggregateMembership : IMembership, IPrincipalAwareMembership
    {
        /// <summary>
        /// Constructor order sets precedence: an earlier provider that accepts a user wins over any
        /// later one.
        /// </summary>
        private readonly IList<IMembership> membershipProviders;
        
        public AggregateMembership(params IMembership[] membershipProviders)
        {
            this.membershipProviders = membershipProviders;
        }

        public User ValidateCredentials(string username, string password)
        {
            foreach (var membershipProvider in membershipProviders)
            {
                var user = membershipProvider.ValidateCredentials(username, password);
                if (user != null)
                    return user;
            }
            // Reached when no provider matches, or when none were supplied.
            return null;
        }

        public User GetOrCreateUser(IPrincipal principal)
        {
            foreach (var membershipProvider in membershipProviders)
            {
                // Providers that don't implement IPrincipalAwareMembership are skipped, not
                // treated as a failure.
                var principalAwareMembershipProvider = membershipProvider as IPrincipalAwareMembership;
                if (principalAwareMembershipProvider != null)
                {
                    var user = principalAwareMembershipProvider.GetOrCreateUser(principal);
                    if (user != null)
                    {
                        return user;
                    }
                }
            }

            return null;
        }

        public IList<string> GetMemberExternalSecurityGroupIds(string username)
        {
            // Ids are appended in provider order and duplicates are kept. With no results the list
            // is empty, never null.
            var combinedList = new List<string>();
            foreach (var membershipProvider in membershipProviders)
            {
                var externalGroups = membershipProvider.GetMemberExternalSecurityGroupIds(username);
                // A provider returning null or an empty list adds nothing and does not stop the
                // loop.
                if (externalGroups != null && externalGroups.Count > 0)
                {
                    combinedList.AddRange(externalGroups);
                }
            }

            return combinedList;
        }

        public IList<ExternalSecurityGroup> FindExternalSecurityGroups(string name)
        {
            // Built the same way as the group-id list: concatenated in provider order, duplicates
            // kept, and empty rather than null.
            var combinedList = new List<ExternalSecurityGroup>();
            foreach (var membershipProvider in membershipProviders)
            {
                var externalGroups = membershipProvider.FindExternalSecurityGroups(name);
                if (externalGroups != null && externalGroups.Count > 0)
                {
                    combinedList.AddRange(externalGroups);
                }
            }

            return combinedList;
        }
    }
}

/*
 * Validates a username and password into a User, lists a member's external security group ids, and
 * searches external security groups by name.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IMembership
    {
        User ValidateCredentials(string username, string password);
        IList<string> GetMemberExternalSecurityGroupIds(string username);

        IList<ExternalSecurityGroup> FindExternalSecurityGroups(string name);
    }
}

/*
 * Builds an OctopusPrincipal for a user, given either by id or as an IUser, or for a team by id.
 * Each overload also takes an authentication source descriptor.
 */
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IOctopusPrincipalLoader
    {
        OctopusPrincipal GetPrincipalForUser(string userId, AuthenticationSourceDescriptor sourceDescriptor);
        OctopusPrincipal GetPrincipalForUser(IUser user, AuthenticationSourceDescriptor sourceDescriptor);
        OctopusPrincipal GetPrincipalForTeam(string teamId, AuthenticationSourceDescriptor authenticationSourceDescriptor);
    }
}

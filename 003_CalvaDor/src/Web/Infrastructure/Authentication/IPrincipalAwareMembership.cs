/*
 * Maps a security principal to a User, creating the user when none exists.
 */
using System.Security.Principal;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IPrincipalAwareMembership
    {
        User GetOrCreateUser(IPrincipal principal);
    }
}

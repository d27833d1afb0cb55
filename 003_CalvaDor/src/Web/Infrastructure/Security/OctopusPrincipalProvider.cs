/*
 * Gives code that needs only the current caller's Id, username and identity source a view of the
 * thread's principal. When no OctopusPrincipal is on the thread, it falls back to the built-in
 * system user's Id and username, and IdentityEstablishedWith returns null.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class OctopusPrincipalProvider : IOctopusPrincipalProvider
    {
        IOctopusPrincipal CurrentPrincipal => OctopusPrincipal.IsEstablished ? OctopusPrincipal.Current : null;
        public string UserId => CurrentPrincipal?.Id ?? User.SystemUser.Id;
        public string Username => CurrentPrincipal?.Username ?? User.SystemUser.Username;
        public string IdentityEstablishedWith => CurrentPrincipal?.EstablishedWith;
    }
}

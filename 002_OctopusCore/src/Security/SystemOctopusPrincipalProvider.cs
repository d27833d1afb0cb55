/*
 * Exposes the built-in system user's id, username and display name as a fixed identity, with the
 * display name reported as how that identity was established.
 */
using Octopus.Core.Model.Users;

namespace Octopus.Core.Security
{
    public class SystemOctopusPrincipalProvider : IOctopusPrincipalProvider
    {
        public CalvaDor.MessageContracts.Features.Users.UserId UserId => User.SystemUser.Id;

        public string Username => User.SystemUser.Username;

        public string IdentityEstablishedWith => User.SystemUser.DisplayName;
    }
}

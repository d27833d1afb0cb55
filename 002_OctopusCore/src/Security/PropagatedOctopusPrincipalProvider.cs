/*
 * Exposes the user id, username and identity source of a wrapped principal as an
 * IOctopusPrincipalProvider, reading each value from that principal on every access.
 */
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security
{
    /// <summary>
    /// Represents an CalvaDor internal <see cref="IOctopusPrincipalProvider"/> that is propagated externally.
    /// </summary>
    public class PropagatedOctopusPrincipalProvider : IOctopusPrincipalProvider
    {
        readonly IOctopusPrincipal octopusPrincipal;
        
        public PropagatedOctopusPrincipalProvider(IOctopusPrincipal octopusPrincipal)
        {
            this.octopusPrincipal = octopusPrincipal;
        }

        /// <summary>
        /// Converts the principal's Id with ToUserId on each read.
        /// </summary>
        public UserId UserId => octopusPrincipal.Id.ToUserId();

        public string Username => octopusPrincipal.Username;

        public string IdentityEstablishedWith => octopusPrincipal.EstablishedWith;
    }
}

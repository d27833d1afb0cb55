using System.Security.Claims;
using Octopus.Core.Model.Users;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Security
{
    /// <summary>
    /// Overriding detaching the concrete type of the <see cref="IOctopusPrincipal"/> from
    /// the host. This means that extensions cannot cast the <see cref="CalvaDor.Extensibility.Authentication.HostServices.IOctopusPrincipal"/>
    /// to the concrete type <see cref="OctopusPrincipal"/> as it is a usage of host services that is not supported. 
    /// </summary>
    public class RootPrincipal(IOctopusPrincipalInternal principal)
        : IRootPrincipal
    {
        public string Id => principal.Id;

        public AuthorizationResult IsSystemRunner()
        {
            // Succeeds only for the system user. Any other principal, including one with all
            // permissions, gets a failed result.
            return !principal.IsSystemUser ? new AuthorizationResult(false) : new AuthorizationResult(true);
        }

        /// <summary>
        /// Delegated to the wrapped principal so callers never need its concrete type.
        /// </summary>
        public bool IsImpersonatedUserWithAllPermissions() => principal.IsImpersonatedUserWithAllPermissions();
    }
}

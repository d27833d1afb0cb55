/*
 * Permission checks for a principal, optionally scoped to document ids. One check returns a
 * detailed result, one returns a bool and one verifies; NotAllowed takes optional help text.
 */
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Model.Users
{
    public interface IAuthorizingPrincipal
    {
        AuthorizationResult CheckAuthorizedFor(Permission permission, params string[] documentIds);
        bool IsAuthorizedFor(Permission permission, params string[] documentIds);
        void VerifyAuthorizedFor(Permission permission, params string[] documentIds);
        AuthorizationResult HasPermission(Permission permission);
        void NotAllowed(Permission permission, string helpText = null);
    }
}

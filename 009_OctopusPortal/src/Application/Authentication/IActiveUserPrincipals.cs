/*
 * Declares a service that returns an OctopusPrincipal for a user, document session and
 * authentication mode, along with an Invalidate call.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Raven.Client;

namespace Octopus.Portal.Application.Authentication
{
    public interface IActiveUserPrincipals
    {
        void Invalidate();
        OctopusPrincipal GetPrincipal(IDocumentSession session, User user, AuthenticationMode mode);
    }
}

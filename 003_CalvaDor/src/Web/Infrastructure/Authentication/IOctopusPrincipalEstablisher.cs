/*
 * Establishes the principal for an incoming web request context.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IOctopusPrincipalEstablisher
    {
        OctopusAuthenticationResult EstablishPrincipalForRequest(NancyContext context);
    }
}

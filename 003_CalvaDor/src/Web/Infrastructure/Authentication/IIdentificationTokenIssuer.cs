/*
 * Reads the Octopus cookie from a Nancy context, creates token cookies that may be persistent,
 * creates revocation cookies, and refreshes the auth cookie when needed.
 */
using System;
using Nancy;
using Nancy.Cookies;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IIdentificationTokenIssuer
    {
        OctopusCookie GetOctopusCookieFromContext(NancyContext context);
        INancyCookie CreateCookie(NancyContext context, Guid token, bool persistant);
        INancyCookie CreateRevocationCookie(NancyContext context);
        void RefreshAuthCookieIfNecessary(NancyContext context);
    }
}

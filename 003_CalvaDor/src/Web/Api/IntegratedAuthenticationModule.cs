/*
 * Handles a GET endpoint that turns an already authenticated request into an identification cookie
 * plus a redirect. Requests without a current user get an unauthorized error and no cookie. The
 * redirect goes to the redirectTo query value only when IsLocalUrl accepts it, and otherwise to
 * the request's base path.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Nancy;
using Nancy.Cookies;
using Nancy.Responses;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Api
{
    public class IntegratedAuthenticationModule : OctopusNancyModule
    {
        public const string ChallengePath = "/integrated-challenge";

        public IntegratedAuthenticationModule(IIdentificationTokenIssuer tokenIssuer)
        {
            Get[ChallengePath] = c =>
            {
                if (Context.CurrentUser == null)
                {
                    return ErrorResponse.Unauthorized();
                }

                var cookie = tokenIssuer.CreateCookie(Context, OctopusPrincipal.IdentificationToken, false);

                if (Request.Query["redirectTo"].HasValue)
                {
                    string redirectTo = Request.Query["redirectTo"].Value as string;
                    if (IsLocalUrl(redirectTo))
                    {
                        return new RedirectResponse(redirectTo).WithCookie(cookie);
                    }
                }

                // Also reached when redirectTo is absent or rejected; a null base path becomes
                // "/".
                return new RedirectResponse(Request.Url.BasePath ?? "/").WithCookie(cookie);
            };
        }

        private bool IsLocalUrl(string url)
        {
            // Empty, blank or control-character values are refused.
            if (string.IsNullOrWhiteSpace(url) || url.Any(char.IsControl))
            {
                return false;
            }

            if (url.StartsWith("/"))
            {
                // "/home" passes, but "//x" and "/\x" fail because browsers can read them as links
                // to another host.
                return !(url.StartsWith("//") || url.StartsWith("/\\"));
            }

            Uri absolute;
            // Absolute targets must be http or https and name the request's own host, compared
            // without regard to case.
            return Uri.TryCreate(url, UriKind.Absolute, out absolute)
                && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                && string.Equals(absolute.Host, Request.Url.HostName, StringComparison.OrdinalIgnoreCase);
        }
    }
}

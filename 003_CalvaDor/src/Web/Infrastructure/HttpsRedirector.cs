using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// With Force SSL on, plain HTTP requests are sent to the same address over HTTPS, on the port
    /// of the first HTTPS listen prefix when one names a port.
    /// </summary>
    public class HttpsRedirector : IHandleRedirectingToHttps
    {
        public bool ShouldRedirectToHttps(IWebConfigurationMemento webConfiguration, HttpRequest requestUrl)
        {
            return webConfiguration.ForceSsl && !requestUrl.IsHttps;
        }

        public void RedirectToHttps(IWebConfigurationMemento webConfiguration, HttpRequest nancyRequest)
        {
            var port = HttpsPortOf(webConfiguration.ListenPrefixes);
            var host = port is null or 443 ? new HostString(nancyRequest.Host.Host) : new HostString(nancyRequest.Host.Host, port.Value);

            var location = UriHelper.BuildAbsolute("https", host, nancyRequest.PathBase, nancyRequest.Path, nancyRequest.QueryString);
            nancyRequest.HttpContext.Response.Redirect(location, permanent: false);
        }

        static int? HttpsPortOf(string[]? listenPrefixes)
        {
            // Listen prefixes look like "https://+:8443/" or "https://localhost/"; a wildcard host
            // is not a valid URI host, so the port is read from the text after the host.
            var httpsPrefix = listenPrefixes?.FirstOrDefault(p => p.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            if (httpsPrefix == null) return null;

            var authority = httpsPrefix.Substring("https://".Length).Split('/')[0];
            var colon = authority.LastIndexOf(':');
            if (colon < 0 || authority.EndsWith("]")) return null;
            return int.TryParse(authority.Substring(colon + 1), out var port) ? port : null;
        }
    }
}

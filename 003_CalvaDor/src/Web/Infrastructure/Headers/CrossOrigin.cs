/*
 * Emits CORS response headers for a request whose Origin the configured whitelist allows.
 * GetHeaders reads the Origin header and GetCorsOrigin decides the Access-Control-Allow-Origin
 * value. When that value is non-empty, the allowed methods, exposed and allowed headers, and an
 * Allow header follow; otherwise nothing is emitted.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class CrossOrigin : IProvideResponseHeaders
    {
        public bool AppliesToHalibutConnection => true;
        
        static string GetCorsOrigin(IEnumerable<string> originHeaders, string whitelist)
        {
            if (string.IsNullOrWhiteSpace(whitelist))
                return null;

            var origin = (originHeaders ?? new string[0]).ToArray();

            if (whitelist.Equals("*"))
            {
                return "*";
            }

            var requestOrigin = origin.FirstOrDefault() ?? "";
            var whitelists = whitelist.Split(',');

            if (whitelists.Contains(requestOrigin, System.StringComparer.OrdinalIgnoreCase)) return requestOrigin;

            return null;
        }

        string GetCorsWhitelist(IEnumerable<string> origins, string configuredWhiteList)
        {
            return configuredWhiteList;
        }

        public IEnumerable<KeyValuePair<string, string>> GetHeaders(IWebConfigurationMemento webConfiguration,
            Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure,
            string nonce = null)
        {
            // A missing Origin header leaves corsOrigin null, which GetCorsOrigin treats as no
            // origin.
            requestHeaders.TryGetValue("Origin", out var corsOrigin);
            var corsWhitelist = GetCorsWhitelist(corsOrigin, webConfiguration.CorsWhitelist);
            var origin = GetCorsOrigin(corsOrigin, corsWhitelist);

            if (!string.IsNullOrWhiteSpace(origin))
            {
                yield return new KeyValuePair<string, string>("Access-Control-Allow-Origin", origin);
                // CORS forbids credentials with a wildcard origin, so the credentials header goes
                // only with a specific echoed origin.
                if (origin != "*")
                    yield return new KeyValuePair<string, string>("Access-Control-Allow-Credentials", "true");
                yield return new KeyValuePair<string, string>("Access-Control-Allow-Methods", "GET, PUT, POST, DELETE, OPTIONS");
                yield return new KeyValuePair<string, string>("Access-Control-Expose-Headers", ApiConstants.OctopusDataVersionHeaderName
                    + ", " + ApiConstants.OctopusAuthorizationHashHeaderName
                    + ", " + ApiConstants.OctopusNode);
                yield return new KeyValuePair<string, string>("Access-Control-Allow-Headers", "cache-control, content-type, x-http-method-override, Authorization"
                    + ", " + ApiConstants.OctopusDataVersionHeaderName
                    + ", " + ApiConstants.OctopusAuthorizationHashHeaderName
                    + ", " + ApiConstants.ApiKeyHttpHeaderName
                    + ", " + ApiConstants.AntiforgeryTokenHttpHeaderName
                    + ", " + ApiConstants.OctopusUserAgentHeaderName
                    + ", X-MiniProfiler-Ids");
                requestHeaders.TryGetValue("Access-Control-Request-Method", out var value);
                // Echoes the first requested preflight method, or GET when the request names none.
                yield return new KeyValuePair<string, string>("Allow", (value ?? new string[0]).FirstOrDefault() ?? "GET");
            }
        }
    }
}

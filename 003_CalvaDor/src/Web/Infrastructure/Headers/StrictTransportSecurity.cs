using System.Collections.Generic;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    /// <summary>
    ///  The Strict-Transport-Security HTTP response header (often abbreviated as HSTS) informs browsers that
    /// the site should only be accessed using HTTPS, and that any future attempts to access it using HTTP should automatically be converted to HTTPS.
    /// More details: https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Strict-Transport-Security
    /// We don't apply this for Halibut connections
    /// </summary>
    public class StrictTransportSecurity : IProvideResponseHeaders
    {
        /// <summary>
        /// Halibut connections never get HSTS, whatever the configuration says.
        /// </summary>
        public bool AppliesToHalibutConnection => false;

        public IEnumerable<KeyValuePair<string, string>> GetHeaders(IWebConfigurationMemento webConfiguration, Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure, string? nonce = null)
        {
            // Sent only over secure connections; browsers ignore HSTS received over plain HTTP, so
            // sending it there has no effect.
            if (isSecure && webConfiguration.HttpStrictTransportSecurityEnabled)
            {
                // The max-age is written unchanged, so the configured value must already be in
                // seconds.
                yield return new KeyValuePair<string, string>("Strict-Transport-Security", $"max-age={webConfiguration.HttpStrictTransportSecurityMaxAge}");
            }
        }
    }
}

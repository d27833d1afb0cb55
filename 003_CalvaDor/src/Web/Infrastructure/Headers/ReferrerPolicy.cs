using System.Collections.Generic;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    /// <summary>
    ///  The Referrer-Policy HTTP header governs which referrer information, sent in the Referer header,
    ///  should be included with requests made. More details: https://developer.mozilla.org/en-US/docs/Web/Security/Referer_header:_privacy_and_security_concerns
    /// </summary>
    public class ReferrerPolicy : IProvideResponseHeaders
    {
        /// <summary>
        /// Applies to Halibut connections too, since the header only limits what the client puts in
        /// Referer.
        /// </summary>
        public bool AppliesToHalibutConnection => true;

        IEnumerable<KeyValuePair<string, string>> IProvideResponseHeaders.GetHeaders(IWebConfigurationMemento webConfiguration, Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure, string? nonce)
        {
            // A null or empty configured policy emits no header at all, leaving the browser
            // default in force.
            if (!string.IsNullOrEmpty(webConfiguration.ReferrerPolicy))
            {
                yield return new KeyValuePair<string, string>("Referrer-Policy", webConfiguration.ReferrerPolicy);
            }
        }
    }
}

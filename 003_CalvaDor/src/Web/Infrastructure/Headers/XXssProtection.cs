using System.Collections.Generic;
using System.Linq;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    /// <summary>
    ///  The X-XSS-Protection response header is a feature of Internet Explorer, Chrome and Safari that stops pages from loading when they detect reflected cross-site scripting (XSS) attacks.
    /// </summary>
    public class XXssProtection : IProvideResponseHeaders
    {
        /// <summary>
        /// Applies to all responses, Halibut included, and always has the same fixed value.
        /// </summary>
        public bool AppliesToHalibutConnection => true;

        public IEnumerable<KeyValuePair<string, string>> GetHeaders(IWebConfigurationMemento webConfiguration, Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure, string? nonce = null)
        {
            // "1; mode=block" blocks the whole page instead of sanitising it when reflected XSS is
            // detected.
            yield return new KeyValuePair<string, string>("X-XSS-Protection", "1; mode=block");
        }
    }
}

using System.Collections.Generic;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    /// <summary>
    ///  New versions of Internet Explorer, Chrome and other browsers can perform MIME-sniffing – the inspection of the
    /// actual content of the file – to override the content type set by the web server.
    /// </summary>
    /// <remarks>
    ///  Because this is a large topic here is the main issues with not setting this setting
    /// 1. the browser could try to guess the content type regardless of what the server tells it.
    /// 2. when the browser thinks its a different content type it could run a potentially malicious script.
    /// </remarks>
    public class XContentTypeOptions : IProvideResponseHeaders
    {
        /// <summary>
        /// Applies to every response, Halibut included, with no configuration switch.
        /// </summary>
        public bool AppliesToHalibutConnection => true;

        public IEnumerable<KeyValuePair<string, string>> GetHeaders(IWebConfigurationMemento webConfiguration, Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure, string? nonce = null)
        {
            // "nosniff" is the only value the header defines.
            yield return new KeyValuePair<string, string>("X-Content-Type-Options", "nosniff");
        }
    }
}

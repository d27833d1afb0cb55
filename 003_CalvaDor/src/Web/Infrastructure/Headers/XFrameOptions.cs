using System.Collections.Generic;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class XFrameOptions : IProvideResponseHeaders
    {
        const string Deny = "DENY";
        const string AllowFrom = "ALLOW-FROM";
        const string None = "none";
        const string Self = "self";

        public bool AppliesToHalibutConnection => true;

        public IEnumerable<KeyValuePair<string, string>> GetHeaders(IWebConfigurationMemento webConfiguration, Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure, string? nonce = null)
        {
            // An empty value means the header is left out, which allows framing from any origin.
            var value = GetHeaderValue(webConfiguration);
            if (!string.IsNullOrEmpty(value))
            {
                yield return new KeyValuePair<string, string>("X-Frame-Options", value);
            }
        }

        string? GetHeaderValue(IWebConfigurationMemento webConfiguration)
        {
            // Any non-zero enum value wins over the allow-from setting and is written as its
            // lowercased name, e.g. Deny becomes "deny". Only zero falls through to the allow-from
            // evaluation.
            if (webConfiguration.XFrameOptions != 0)
                return webConfiguration.XFrameOptions.ToString().ToLowerInvariant();

            return EvaluateAllowFrom(webConfiguration.XFrameOptionAllowFrom);
        }

        /// <summary>
        /// Maps the allow-from setting to a header value: "*" gives empty (no header), a domain
        /// gives "ALLOW-FROM &lt;domain&gt;", and null or whitespace gives "DENY".
        /// </summary>
        static string? EvaluateAllowFrom(string? allowFrom)
        {
            // we should not include it, we want to allow any iframe embedding
            if (allowFrom == "*") return string.Empty;

            if (!string.IsNullOrWhiteSpace(allowFrom))
                return AllowFrom + " " + allowFrom;

            // deny when the value is not set at all
            return Deny;
        }

        // Used for the legacy HTML rendering setup as a defence in depth fallback, the primary defence being to not include potentially unsafe content in the page
        public static string MapToFrameAncestors(XFrameOption xFrameOptions, string? allowFromDomain)
        {
            // An option not handled below leaves this empty, and an empty string is returned with
            // no trailing semicolon.
            var content = string.Empty;
            switch (xFrameOptions)
            {
                case XFrameOption.None:
                    // An unset allow-from evaluates to "DENY", which maps to 'none'. "*" evaluates
                    // to empty, so no directive is produced.
                    var allowFrom = EvaluateAllowFrom(allowFromDomain);
                    if (!string.IsNullOrEmpty(allowFrom))
                        content = allowFrom.StartsWith(Deny) ? "'none'" : allowFromDomain!;
                    break;
                case XFrameOption.SameOrigin:
                    content = $"'{Self}'";
                    break;
                case XFrameOption.Deny:
                    content = $"'{None}'";
                    break;
            }

            // Callers get either a terminated directive value such as "'self';" or an empty
            // string.
            if (!string.IsNullOrEmpty(content))
                return content + ";";
            return string.Empty;
        }
    }
}

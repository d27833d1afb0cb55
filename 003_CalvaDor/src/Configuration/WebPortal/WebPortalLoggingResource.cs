/*
 * Defines the logging section of the web portal resource, holding the trusted proxy list, which
 * defaults to an empty array rather than null.
 */
using System;
using System.ComponentModel;

namespace CalvaDor.Configuration.WebPortal
{
    public class WebPortalLoggingResource
    {
        public const string TrustedProxiesDescription = "A list of IP network addresses of trusted proxies.";

        [DisplayName("Trusted Proxies")]
        [Description("A list of IP network addresses of trusted proxies.")]
        public string[] TrustedProxies { get; set; } = Array.Empty<string>();
    }
}

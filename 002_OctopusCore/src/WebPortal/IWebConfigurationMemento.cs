/*
 * Read-only view of web portal settings: SSL, listen prefixes, framing, CORS, referrer policy,
 * HSTS, CSP, logging, dynamic extensions and trusted proxies, plus a Reset method.
 */
using Octopus.Core.DynamicExtensions;
using CalvaDor.Extensibility.HostServices.Web;

namespace Octopus.Core.WebPortal
{
    public interface IWebConfigurationMemento
    {
        public bool ForceSsl { get; }
        public string[] ListenPrefixes { get; }
        /// <summary>
        /// Allow-from value that goes with XFrameOption.None, whose description names the
        /// allow-from fallback.
        /// </summary>
        public string XFrameOptionAllowFrom { get; }
        public XFrameOption XFrameOptions { get; }
        public string? CorsWhitelist { get; }
        public string? ReferrerPolicy { get; }
        public bool RequestLoggingEnabled { get; }
        public long HttpStrictTransportSecurityMaxAge { get; }
        public bool HttpStrictTransportSecurityEnabled { get; }
        public bool ContentSecurityPolicyEnabled { get; }
        public bool UnsafeScriptSourceEnabled { get; }
        public DynamicExtensionsSettings DynamicExtensionsSettings { get; }
        public string[] TrustedProxies { get; }
        public void Reset();
    }
}

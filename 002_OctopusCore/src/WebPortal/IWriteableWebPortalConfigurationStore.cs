/*
 * Writable web portal settings store that extends the base store and a configuration document
 * store of WebPortalConfiguration. It adds get and set pairs for referrer policy, framing, content
 * security policy, inline scripts and HSTS, and setters for CORS, web server and trusted proxies.
 */
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Web;

namespace Octopus.Core.WebPortal
{
    public interface IWriteableWebPortalConfigurationStore : IWebPortalConfigurationStore, IConfigurationDocumentStore<WebPortalConfiguration>
    {
        void SetCorsWhitelist(string? corsWhitelist);
        string? GetReferrerPolicy();
        void SetReferrerPolicy(string? referrerPolicy); 
        string? GetXFrameOptionAllowFrom();
        void SetXFrameOptionAllowFrom(string? xFrameOptionAllowFrom);
        XFrameOption GetXFrameOptions();
        void SetXFrameOptions(XFrameOption xFrameOptions);
        bool GetContentSecurityPolicyEnabled();
        void SetContentSecurityPolicyEnabled(bool enabled);
        bool GetUnsafeInlineScriptSourceEnabled();
        void SetUnsafeInlineScriptSourceEnabled(bool enabled);
        bool GetHttpStrictTransportSecurityEnabled();
        void SetHttpStrictTransportSecurityEnabled(bool enabled);
        long GetHttpStrictTransportSecurityMaxAge();
        /// <summary>
        /// The max age is a long, the same type as the memento's HttpStrictTransportSecurityMaxAge.
        /// </summary>
        void SetHttpStrictTransportSecurityMaxAge(long httpStrictTransportSecurityMaxAge);

        void SetWebServer(WebServer webServer);

        /// <summary>
        /// Accepts an array whose entries may themselves be null.
        /// </summary>
        void SetTrustedProxies(string?[] trustedProxies);
    }
}

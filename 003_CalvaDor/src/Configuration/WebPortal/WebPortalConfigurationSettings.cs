/*
 * Exposes web portal settings from two sources. Node-level values, such as listen prefixes, SSL
 * and request logging, come from INodeWebPortalConfigurationStore. Shared security header settings
 * come from the writeable document store given to the base class, reached here through
 * ConfigurationDocumentStore. GetConfigurationValues turns both into string values, each with a
 * flag. BuildMappings links the resource types to the document and to its nested security and
 * X-Options types.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.WebPortal;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Configuration.WebPortal
{
    public class WebPortalConfigurationSettings :
        ConfigurationSettings<WebPortalConfiguration, WebPortalConfigResource, IWriteableWebPortalConfigurationStore>, IWebPortalConfigurationSettings
    {
        /// <summary>
        /// Per-node store, kept apart from the shared document store that the base class holds.
        /// </summary>
        readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;

        public WebPortalConfigurationSettings(INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore, IWriteableWebPortalConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
        {
            this.nodeWebPortalConfigurationStore = nodeWebPortalConfigurationStore;
        }

        public override string Id => WebPortalConfigurationStore.SingletonId;

        public override string ConfigurationSetName => "Web Portal";

        public override string Description => "Octopus web portal configuration settings";

        public override IEnumerable<ConfigurationValue> GetConfigurationValues()
        {
            // Joins the prefixes with commas, and the flag is true only when at least one prefix
            // exists. For example, prefixes "p1" and "p2" give "p1,p2" with true; no prefixes give
            // "" with false. GetListenPrefixes is called twice.
            yield return new ConfigurationValue("Octopus.WebPortal.ListenPrefixes", string.Join(",", nodeWebPortalConfigurationStore.GetListenPrefixes()), nodeWebPortalConfigurationStore.GetListenPrefixes().Any(), "Listen prefixes");
            yield return new ConfigurationValue("Octopus.WebPortal.ForceSSL", nodeWebPortalConfigurationStore.GetForceSSL().ToString(), true, "Force SSL");
            yield return new ConfigurationValue("Octopus.WebPortal.RequestLoggingEnabled", nodeWebPortalConfigurationStore.GetRequestLoggingEnabled().ToString(), true, "Request logging enabled");
            yield return new ConfigurationValue("Octopus.WebPortal.RequestMetricLoggingEnabled", nodeWebPortalConfigurationStore.GetRequestMetricLoggingEnabled().ToString(), true, "Request Metric logging enabled");
            // The flag is false when the value is null, empty or whitespace only; the
            // XFrameOptionAllowFrom entry below follows the same rule.
            yield return new ConfigurationValue("Octopus.WebPortal.CorsWhitelist", ConfigurationDocumentStore.GetCorsWhitelist(), !string.IsNullOrWhiteSpace(ConfigurationDocumentStore.GetCorsWhitelist()), "CORS Whitelist");
            yield return new ConfigurationValue("Octopus.WebPortal.XFrameOptionAllowFrom", ConfigurationDocumentStore.GetXFrameOptionAllowFrom(), !string.IsNullOrWhiteSpace(ConfigurationDocumentStore.GetXFrameOptionAllowFrom()), "XFrameOptionAllowFrom");
            // Bool and numeric document values are passed on through ToString, so a max-age of
            // 31536000 is reported as "31536000".
            yield return new ConfigurationValue("Octopus.WebPortal.HttpStrictTransportSecurityEnabled", ConfigurationDocumentStore.GetHttpStrictTransportSecurityEnabled().ToString(), true, "HTTP Strict Transport Security enabled");
            yield return new ConfigurationValue("Octopus.WebPortal.HttpStrictTransportSecurityMaxAge", ConfigurationDocumentStore.GetHttpStrictTransportSecurityMaxAge().ToString(), true, "HTTP Strict Transport Security max-age");
            yield return new ConfigurationValue("Octopus.WebPortal.ContentSecurityPolicyEnabled", ConfigurationDocumentStore.GetContentSecurityPolicyEnabled().ToString(), true, "Content Security Policy header enabled");
            // Unlike CorsWhitelist and XFrameOptionAllowFrom, the ReferrerPolicy flag is always
            // true, whatever the string holds.
            yield return new ConfigurationValue("Octopus.WebPortal.ReferrerPolicy", ConfigurationDocumentStore.GetReferrerPolicy(), true, "HTTP Referrer Policy header");
        }

        /// <summary>
        /// The nested security and X-Options types each get their own map alongside the top-level
        /// document map.
        /// </summary>
        public override void BuildMappings(IResourceMappingsBuilder builder)
        {
            builder.Map<WebPortalConfigResource, WebPortalConfiguration>();
            builder.Map<WebPortalSecurityResource, WebPortalSecurity>();
            builder.Map<XOptionsResource, XOptions>();
        }
    }
}

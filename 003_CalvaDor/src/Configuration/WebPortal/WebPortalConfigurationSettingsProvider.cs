/*
 * Exposes the web portal settings as a named configuration set and maps between the stored model
 * and its API resource in both directions. GetConfigurationValues builds a read-only listing from
 * two sources. Listen prefixes, forced SSL and request logging come from the node store, while the
 * security and logging values come from the writable document store that the base class holds as
 * ConfigurationDocumentStore. On writes, ModifyModel first checks the header values, then replaces
 * the model's security and logging sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.WebPortal;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Web;

namespace CalvaDor.Configuration.WebPortal
{
    class WebPortalConfigurationSettingsProvider : ConfigurationSettingsProvider<WebPortalConfiguration, WebPortalConfigResource, IWriteableWebPortalConfigurationStore>, IWebPortalConfigurationSettings
    {
        private readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;

        public WebPortalConfigurationSettingsProvider(INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore, 
            IWriteableWebPortalConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
        {
            this.nodeWebPortalConfigurationStore = nodeWebPortalConfigurationStore;
        }

        /// <summary>
        /// The id is fixed, so there is a single web portal configuration document.
        /// </summary>
        public override string Id => WebPortalConfiguration.SingletonId;

        public override string ConfigurationSetName => "Web Portal";

        public override string Description => "Octopus web portal configuration settings";

        /// <summary>
        /// The values are computed synchronously and wrapped in a completed ValueTask. The boolean
        /// third argument is true for most entries. For listen prefixes, the CORS whitelist and
        /// XFrameOptionAllowFrom it is true only when a value is present. For example, an empty
        /// prefix list gives "" and false.
        /// </summary>
        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(System.Threading.CancellationToken cancellationToken)
        {
            return ValueTask.FromResult(
                new List<IConfigurationValue>
                {
                    new ConfigurationValue<string>("Octopus.WebPortal.ListenPrefixes", string.Join(",", nodeWebPortalConfigurationStore.GetListenPrefixes()), nodeWebPortalConfigurationStore.GetListenPrefixes().Any(), "Listen prefixes"),
                    new ConfigurationValue<bool>("Octopus.WebPortal.ForceSSL", nodeWebPortalConfigurationStore.GetForceSSL(), true, "Force SSL"),
                    new ConfigurationValue<bool>("Octopus.WebPortal.RequestLoggingEnabled", nodeWebPortalConfigurationStore.GetRequestLoggingEnabled(), true, "Request logging enabled"),
                    new ConfigurationValue<string>("Octopus.WebPortal.CorsWhitelist", ConfigurationDocumentStore.GetCorsWhitelist(), !String.IsNullOrWhiteSpace(ConfigurationDocumentStore.GetCorsWhitelist()), "CORS Whitelist"),
                    new ConfigurationValue<string>("Octopus.WebPortal.XFrameOptionAllowFrom", ConfigurationDocumentStore.GetXFrameOptionAllowFrom(), !String.IsNullOrWhiteSpace(ConfigurationDocumentStore.GetXFrameOptionAllowFrom()), "XFrameOptionAllowFrom"),
                    new ConfigurationValue<XFrameOption>("Octopus.WebPortal.XFrameOptions", ConfigurationDocumentStore.GetXFrameOptions(), true, "XFrameOptions"),
                    new ConfigurationValue<bool>("Octopus.WebPortal.HttpStrictTransportSecurityEnabled", ConfigurationDocumentStore.GetHttpStrictTransportSecurityEnabled(), true, "HTTP Strict Transport Security enabled"),
                    new ConfigurationValue<long>("Octopus.WebPortal.HttpStrictTransportSecurityMaxAge", ConfigurationDocumentStore.GetHttpStrictTransportSecurityMaxAge(), true, "HTTP Strict Transport Security max-age"),
                    new ConfigurationValue<bool>("Octopus.WebPortal.ContentSecurityPolicyEnabled", ConfigurationDocumentStore.GetContentSecurityPolicyEnabled(), true, "Content Security Policy header enabled"),
                    new ConfigurationValue<bool>("Octopus.WebPortal.UnsafeInlineScriptSourceEnabled", ConfigurationDocumentStore.GetUnsafeInlineScriptSourceEnabled(), true, "Content Security Policy script source 'unsafe-inline' enabled"),
                    new ConfigurationValue<string>("Octopus.WebPortal.ReferrerPolicy", ConfigurationDocumentStore.GetReferrerPolicy(), true, "HTTP Referrer Policy header"),
                    new ConfigurationValue<string[]>("Octopus.WebPortal.Logging.TrustedProxies", ConfigurationDocumentStore.GetTrustedProxies(), true, "Trusted proxies")
                });
        }

        /// <summary>
        /// Copies each security field across and turns the XFrameOptions enum into its name string.
        /// Blank trusted proxy entries are dropped, so ["a", " ", ""] becomes ["a"].
        /// </summary>
        protected override WebPortalConfigResource MapToResource(WebPortalConfiguration model)
        {
            return new WebPortalConfigResource
            {
                Id = WebPortalConfiguration.SingletonId,
                Security = new WebPortalSecurityResource
                {
                    ContentSecurityPolicyEnabled = model.Security.ContentSecurityPolicyEnabled,
                    CorsWhitelist = model.Security.CorsWhitelist,
                    HttpStrictTransportSecurityEnabled = model.Security.HttpStrictTransportSecurityEnabled,
                    HttpStrictTransportSecurityMaxAge = model.Security.HttpStrictTransportSecurityMaxAge,
                    ReferrerPolicy = model.Security.ReferrerPolicy,
                    XOptions = new XOptionsResource
                    {
                        XFrameOptionAllowFrom = model.Security.XOptions.XFrameOptionAllowFrom,
                        XFrameOptions = model.Security.XOptions.XFrameOptions.ToString()
                    }
                },
                Logging = new WebPortalLoggingResource
                {
                    TrustedProxies =  model.Logging.TrustedProxies
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToArray()
                }
            };
        }

        /// <summary>
        /// Validation runs first, so a rejected header leaves the model untouched.
        /// </summary>
        protected override void ModifyModel(WebPortalConfigResource resource, WebPortalConfiguration model)
        {
            ValidateHeaders(resource);

            // The initializer is fully evaluated before the assignment. If Enum.Parse fails,
            // throwing ArgumentException for a string that names no member, model.Security keeps
            // its old value. The parse ignores case, so it accepts the names that MapToResource
            // wrote.
            model.Security = new WebPortalSecurity
            {
                ContentSecurityPolicyEnabled = resource.Security.ContentSecurityPolicyEnabled,
                CorsWhitelist = resource.Security.CorsWhitelist,
                HttpStrictTransportSecurityEnabled = resource.Security.HttpStrictTransportSecurityEnabled,
                HttpStrictTransportSecurityMaxAge = resource.Security.HttpStrictTransportSecurityMaxAge,
                ReferrerPolicy = resource.Security.ReferrerPolicy,
                XOptions = new XOptions
                {
                    XFrameOptionAllowFrom = resource.Security.XOptions.XFrameOptionAllowFrom,
                    XFrameOptions = Enum.Parse<XFrameOption>(resource.Security.XOptions.XFrameOptions, true)
                }
            };
            // The logging section is replaced rather than merged, with blank proxy entries
            // filtered out as in MapToResource.
            model.Logging = new WebPortalLogging
            {
                TrustedProxies = resource.Logging.TrustedProxies
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray()
            };
        }

        /// <summary>
        /// HttpHeaders validation is used on a throwaway response to reject malformed values. Only
        /// the three listed exception types are turned into a DomainException carrying the same
        /// message.
        /// </summary>
        static void ValidateHeaders(WebPortalConfigResource model)
        {
            var testResponse = new HttpResponseMessage();
            try
            {
                testResponse.Headers.Add("Referrer-Policy", model.Security.ReferrerPolicy);
                // The allow-from value is checked inside the full header form "ALLOW-FROM
                // <value>", not on its own.
                testResponse.Headers.Add("X-Frame-Options", "ALLOW-FROM " + model.Security.XOptions.XFrameOptionAllowFrom);
            }
            catch (Exception ex) when (ex is ArgumentNullException or FormatException or InvalidOperationException)
            {
                throw new DomainException(ex.Message, ex);
            }
        }
    }
}

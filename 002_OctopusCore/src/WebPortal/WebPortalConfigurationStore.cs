/*
 * Reads and writes the single web portal configuration document through
 * ConfigurationDocumentStore, exposing typed getters and setters for security, web server and
 * logging values. Each write path (SetConfiguration, SetProperty, SetPropertyAsync) calls the base
 * implementation first and then resets the web configuration memento, so cached web settings are
 * rebuilt after any change. Node-specific listen prefixes and the SSL forcing flag come from a
 * separate node store, not from this document.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Web;

namespace Octopus.Core.WebPortal
{
    public sealed class WebPortalConfigurationStore :
        ConfigurationDocumentStore<WebPortalConfiguration>,
        IWriteableWebPortalConfigurationStore
    {
        /// <summary>
        /// Source of per-node values, kept apart from the shared document.
        /// </summary>
        private readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;
        /// <summary>
        /// Lazy, so the memento is only resolved the first time a change has to reset it.
        /// </summary>
        private readonly Lazy<IWebConfigurationMemento> webConfigurationMemento;

        public WebPortalConfigurationStore(
            INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore,
            IConfigurationStore configurationStore,
            Lazy<IWebConfigurationMemento> webConfigurationMemento)
            : base(configurationStore)
            => (this.nodeWebPortalConfigurationStore, this.webConfigurationMemento) = (nodeWebPortalConfigurationStore, webConfigurationMemento);

        /// <summary>
        /// Every instance reads and writes the one record keyed by
        /// WebPortalConfiguration.SingletonId.
        /// </summary>
        public override string Id => WebPortalConfiguration.SingletonId;

        /// <summary>
        /// A new object is built on each call from the node store's current values.
        /// </summary>
        public NodeWebPortalConfiguration GetCurrentNodeWebPortalConfiguration() =>
            new()
            {
                ListenPrefixes = nodeWebPortalConfigurationStore.GetListenPrefixes(),
                ForceSSL = nodeWebPortalConfigurationStore.GetForceSSL()
            };

        /// <summary>
        /// Called only after a base write returns; if the base call throws, the reset is skipped.
        /// </summary>
        void OnConfigurationChanged() => webConfigurationMemento.Value.Reset();

        /// <summary>
        /// The base write runs first so that the reset happens after the new values are stored.
        /// </summary>
        public override async Task SetConfiguration(object config, CancellationToken cancellationToken)
        {
            await base.SetConfiguration(config, cancellationToken);
            OnConfigurationChanged();
        }

        protected override void SetProperty(Action<WebPortalConfiguration> callback)
        {
            base.SetProperty(callback);
            OnConfigurationChanged();
        }

        protected override async Task SetPropertyAsync(Action<WebPortalConfiguration> callback, CancellationToken cancellationToken)
        {
            await base.SetPropertyAsync(callback, cancellationToken);
            OnConfigurationChanged();
        }

        /// <summary>
        /// Each setter goes through SetProperty, so for example SetCorsWhitelist("x") stores the
        /// value and then resets the memento.
        /// </summary>
        public string GetCorsWhitelist() => GetProperty(doc => doc.Security.CorsWhitelist);
        public void SetCorsWhitelist(string corsWhitelist) => SetProperty(doc => doc.Security.CorsWhitelist = corsWhitelist);

        public string GetReferrerPolicy() => GetProperty(doc => doc.Security.ReferrerPolicy);
        public void SetReferrerPolicy(string referrerPolicy) => SetProperty(doc => doc.Security.ReferrerPolicy = referrerPolicy);

        /// <summary>
        /// These values sit one level deeper, under Security.XOptions.
        /// </summary>
        public string GetXFrameOptionAllowFrom() => GetProperty(doc => doc.Security.XOptions.XFrameOptionAllowFrom);
        public void SetXFrameOptionAllowFrom(string xFrameOptionAllowFrom) =>
            SetProperty(doc => doc.Security.XOptions.XFrameOptionAllowFrom = xFrameOptionAllowFrom);
        
        public XFrameOption GetXFrameOptions() => GetProperty(doc => doc.Security.XOptions.XFrameOptions);
        public void SetXFrameOptions(XFrameOption xFrameOptions) =>
            SetProperty(doc => doc.Security.XOptions.XFrameOptions = xFrameOptions);

        public bool GetContentSecurityPolicyEnabled() => GetProperty(doc => doc.Security.ContentSecurityPolicyEnabled);
        public void SetContentSecurityPolicyEnabled(bool enabled) => SetProperty(doc => doc.Security.ContentSecurityPolicyEnabled = enabled);

        /// <summary>
        /// Backed by the Security.UnsafeScriptSourceEnabled property.
        /// </summary>
        public bool GetUnsafeInlineScriptSourceEnabled() => GetProperty(doc => doc.Security.UnsafeScriptSourceEnabled);
        public void SetUnsafeInlineScriptSourceEnabled(bool enabled) => SetProperty(doc => doc.Security.UnsafeScriptSourceEnabled = enabled);

        public bool GetHttpStrictTransportSecurityEnabled() => GetProperty(doc => doc.Security.HttpStrictTransportSecurityEnabled);
        public void SetHttpStrictTransportSecurityEnabled(bool enabled) => SetProperty(doc => doc.Security.HttpStrictTransportSecurityEnabled = enabled);

        public long GetHttpStrictTransportSecurityMaxAge() => GetProperty(doc => doc.Security.HttpStrictTransportSecurityMaxAge);
        public void SetHttpStrictTransportSecurityMaxAge(long httpStrictTransportSecurityMaxAge) => SetProperty(doc => doc.Security.HttpStrictTransportSecurityMaxAge = httpStrictTransportSecurityMaxAge);

        public void SetWebServer(WebServer webServer) => SetProperty(doc => doc.WebServer = webServer);
        public WebServer GetWebServer() => GetProperty(doc => doc.WebServer);

        /// <summary>
        /// Stored in the document's Logging section, not in Security.
        /// </summary>
        public string[] GetTrustedProxies() => GetProperty(doc => doc.Logging.TrustedProxies);
        public void SetTrustedProxies(string[] trustedProxies) => SetProperty(doc => doc.Logging.TrustedProxies = trustedProxies);
    }
}

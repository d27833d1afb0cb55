/*
 * Holds a snapshot of web portal settings read from three configuration stores, so callers read
 * plain properties instead of querying the stores on every access. The constructor loads the
 * snapshot at once, and Reset reloads every value through the same SetupCacheValues routine.
 * Values change only through those two paths, since every setter is private.
 */
using Octopus.Core.DynamicExtensions;

namespace Octopus.Core.WebPortal
{
    public class WebConfigurationMemento : IWebConfigurationMemento
    {
        readonly WebPortalConfigurationStore webPortalConfigurationStore;
        readonly INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore;
        readonly IDynamicExtensionsScriptsConfigurationStore dynamicExtensionsScriptsConfigurationStore;
        /// <summary>
        /// This lock object is used only by Reset, to keep two reloads from running at the same
        /// time.
        /// </summary>
        private readonly object gate = new object();

        public bool ForceSsl { get; private set; }

        public string[] ListenPrefixes { get; private set; }

        public string XFrameOptionAllowFrom { get; private set; }

        public XFrameOption XFrameOptions { get; private set; }

        public string CorsWhitelist { get; private set; }

        public string ReferrerPolicy { get; private set; }

        public bool RequestLoggingEnabled { get; private set; }

        public string[] TrustedProxies { get; private set; } = [];

        public long HttpStrictTransportSecurityMaxAge { get; private set; }

        public bool HttpStrictTransportSecurityEnabled { get; private set; }

        public bool ContentSecurityPolicyEnabled { get; private set; }
        public bool UnsafeScriptSourceEnabled { get; private set; }
        public DynamicExtensionsSettings DynamicExtensionsSettings { get; private set; }

        public WebConfigurationMemento(WebPortalConfigurationStore webPortalConfigurationStore, INodeWebPortalConfigurationStore nodeWebPortalConfigurationStore, IDynamicExtensionsScriptsConfigurationStore dynamicExtensionsScriptsConfigurationStore)
        {
            this.webPortalConfigurationStore = webPortalConfigurationStore;
            this.nodeWebPortalConfigurationStore = nodeWebPortalConfigurationStore;
            this.dynamicExtensionsScriptsConfigurationStore = dynamicExtensionsScriptsConfigurationStore;

            SetupCacheValues();
        }

        public void Reset()
        {
            // TryEnter doesn't wait: if another thread already holds the lock and is reloading,
            // this call returns at once without reloading and leaves the reload to that thread.
            if (!System.Threading.Monitor.TryEnter(gate)) return;

            try
            {
                SetupCacheValues();
            }
            finally
            {
                // The lock is released in finally, so a store that throws during the reload
                // doesn't leave the lock held and block later resets.
                System.Threading.Monitor.Exit(gate);
            }
        }

        void SetupCacheValues()
        {
            // SSL enforcement, listen prefixes and request logging come from the node store, while
            // the security and logging values below come from the web portal configuration
            // document.
            ForceSsl = nodeWebPortalConfigurationStore.GetForceSSL();
            ListenPrefixes = nodeWebPortalConfigurationStore.GetListenPrefixes();
            RequestLoggingEnabled = nodeWebPortalConfigurationStore.GetRequestLoggingEnabled();

            var config = webPortalConfigurationStore.GetConfiguration();

            XFrameOptionAllowFrom = config.Security.XOptions.XFrameOptionAllowFrom;
            XFrameOptions = config.Security.XOptions.XFrameOptions;
            CorsWhitelist = config.Security.CorsWhitelist;
            ReferrerPolicy = config.Security.ReferrerPolicy;
            HttpStrictTransportSecurityEnabled = config.Security.HttpStrictTransportSecurityEnabled;
            HttpStrictTransportSecurityMaxAge = config.Security.HttpStrictTransportSecurityMaxAge;
            ContentSecurityPolicyEnabled = config.Security.ContentSecurityPolicyEnabled;
            UnsafeScriptSourceEnabled = config.Security.UnsafeScriptSourceEnabled;
            TrustedProxies = config.Logging.TrustedProxies;

            // This is kept as the settings object the store returns, not copied field by field
            // like the values above.
            var settings = dynamicExtensionsScriptsConfigurationStore.GetSettings();
            DynamicExtensionsSettings = settings;
        }
    }
}

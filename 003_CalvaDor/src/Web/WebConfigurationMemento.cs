/*
 * Caches web portal settings once per process in static fields, so every instance of the class
 * returns the same values. The first constructor call to find nothing loaded reads each setting
 * from the lazily created configuration store under a lock. Later constructions skip the store
 * entirely. The properties only return the cached statics.
 */
using System.Threading;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web
{
    public class WebConfigurationMemento
    {
        /// <summary>
        /// The lock object is static, so one lock guards the one-time load for all instances.
        /// </summary>
        private static readonly object WebConfigurationLock = new object();
        /// <summary>
        /// This flag is set to true only after every setting field is assigned. It is read without
        /// the lock as a fast path.
        /// </summary>
        private static bool configured;
        private static bool forceSsl;
        private static string listenPrefixes;
        private static string xFrameOptionAllowFrom;
        private static bool xContentTypeOptionsEnableNoSniff;
        private static bool xXssProtectionEnabled;
        private static bool contentSecurityPolicyEnabled;
        private static string corsWhitelist;
        private static string referrerPolicy;
        private static bool requestLoggingEnabled;
        private static long httpStrictTransportSecurityMaxAge;
        private static bool httpStrictTransportSecurityEnabled;

        /// <summary>
        /// Because the store is wrapped in Lazy, its Value is only created if this instance
        /// performs the load.
        /// </summary>
        public WebConfigurationMemento(System.Lazy<WebPortalConfigurationStore> portalConfiguration)
        {
            // Double-checked locking: the unlocked check avoids the lock once setup is done, and
            // the recheck inside the lock stops a second thread that also saw false from reading
            // the store again.
            if (!configured)
            {
                lock (WebConfigurationLock)
                {
                    if (configured) return;
                    forceSsl = portalConfiguration.Value.GetForceSSL();
                    listenPrefixes = portalConfiguration.Value.GetListenPrefixes();
                    xFrameOptionAllowFrom = portalConfiguration.Value.GetXFrameOptionAllowFrom();
                    corsWhitelist = portalConfiguration.Value.GetCorsWhitelist();
                    requestLoggingEnabled = portalConfiguration.Value.GetRequestLoggingEnabled();
                    referrerPolicy = portalConfiguration.Value.GetReferrerPolicy();
                    xContentTypeOptionsEnableNoSniff = portalConfiguration.Value.GetXContentTypeOptionsEnableNoSniff();
                    xXssProtectionEnabled = portalConfiguration.Value.GetXssProtectionEnabled();
                    httpStrictTransportSecurityEnabled = portalConfiguration.Value.GetHttpStrictTransportSecurityEnabled();
                    httpStrictTransportSecurityMaxAge = portalConfiguration.Value.GetHttpStrictTransportSecurityMaxAge();
                    contentSecurityPolicyEnabled = portalConfiguration.Value.GetContentSecurityPolicyEnabled();
                    // The full fence keeps the field writes from moving after the flag write, so a
                    // thread that sees configured as true outside the lock also sees the loaded
                    // values.
                    Thread.MemoryBarrier();
                    configured = true;
                }
            }
        }

        /// <summary>
        /// Each property returns the value read at the first load. Later changes in the store are
        /// not picked up by this class.
        /// </summary>
        public bool ForceSsl
        {
            get { return forceSsl; }
        }

        public string ListenPrefixes
        {
            get { return listenPrefixes; }
        }

        public string XFrameOptionAllowFrom
        {
            get { return xFrameOptionAllowFrom; }
        }

        public bool XContentTypeOptionsEnableNoSniff
        {
            get { return xContentTypeOptionsEnableNoSniff; }
        }

        public string CorsWhitelist
        {
            get { return corsWhitelist; }
        }

        public string ReferrerPolicy
        {
            get { return referrerPolicy; }
        }

        public bool RequestLoggingEnabled
        {
            get { return requestLoggingEnabled; }
        }

        public long HttpStrictTransportSecurityMaxAge
        {
            get { return httpStrictTransportSecurityMaxAge; }
        }

        public bool HttpStrictTransportSecurityEnabled
        {
            get { return httpStrictTransportSecurityEnabled; }
        }    
        
        public bool XXssProtectionEnabled
        {
            get { return xXssProtectionEnabled; }
        } 

        public bool ContentSecurityPolicyEnabled
        {
            get { return contentSecurityPolicyEnabled; }
        }
    }
}

/*
 * Decides which web server hosts the portal. Non-Windows hosts always get Kestrel. On Windows a
 * runtime override wins when present, otherwise the configured web server is used.
 */
using Octopus.Core.Infrastructure;
using CalvaDor.Extensibility.HostServices.Web;

namespace CalvaDor.Web
{
    public class WebServerSelector : IWebServerSelector
    {
        readonly IWebPortalConfigurationStore webPortalConfigurationStore;
        readonly IServerRuntimeNetworkInformation serverRuntimeInfo;
        /// <summary>
        /// Passed in by the caller, since this class does no platform detection of its own.
        /// </summary>
        readonly bool isWindows;

        public WebServerSelector(IWebPortalConfigurationStore webPortalConfigurationStore, IServerRuntimeNetworkInformation serverRuntimeInfo, bool isWindows)
        {
            this.isWindows = isWindows;
            this.webPortalConfigurationStore = webPortalConfigurationStore;
            this.serverRuntimeInfo = serverRuntimeInfo;
        }

        public WebServer GetWebServer()
        {
            if (!isWindows)
                return WebServer.Kestrel;

            // A null value means no override was set at runtime, so the stored configuration
            // decides.
            var result = serverRuntimeInfo.OverrideWebServer;
            if (result == null)
                return webPortalConfigurationStore.GetWebServer();

            return result.Value;
        }
    }
}

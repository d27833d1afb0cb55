/*
 * Reports the node's web request proxy settings from INodeProxyConfigurationStore, both as a list
 * of named configuration values and as a ProxyConfigurationResource. Every member reads the store
 * again on each call rather than caching. The stored password is never passed out: both views get
 * a masked placeholder that only shows whether a password is set.
 */
using System.Collections.Generic;
using Octopus.Core.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Configuration.Proxy
{
    public class ProxyConfigurationSettings : ConfigurationSettings<ProxyConfigurationResource>
    {
        readonly INodeProxyConfigurationStore proxyConfigurationStore;

        public ProxyConfigurationSettings(INodeProxyConfigurationStore proxyConfigurationStore)
        {
            this.proxyConfigurationStore = proxyConfigurationStore;
        }

        public override string Id => "server-proxy";

        public override string ConfigurationSetName => "Web Request Proxy";

        public override string Description => "Server proxy configuration settings";

        /// <summary>
        /// A non-empty stored password becomes six asterisks, and a null or empty one becomes an
        /// empty string. For example, a stored "secret" gives "******". Callers can tell that a
        /// password exists without seeing it.
        /// </summary>
        string ProxyPassword => !string.IsNullOrEmpty(proxyConfigurationStore.GetProxyPassword())
            ? "******"
            : string.Empty;

        /// <summary>
        /// Because this is an iterator, the store is only queried when the sequence is enumerated,
        /// and each enumeration reads it again.
        /// </summary>
        public override IEnumerable<ConfigurationValue> GetConfigurationValues()
        {
            yield return new ConfigurationValue("Octopus.Proxy.UseDefaultProxy", proxyConfigurationStore.GetUseDefaultProxy().ToString(), true, "The username used to authenticate with the proxy host");
            yield return new ConfigurationValue("Octopus.Proxy.ProxyHost", proxyConfigurationStore.GetProxyHost(), true, "The host name or IP for the server to connect to the web");
            yield return new ConfigurationValue("Octopus.Proxy.ProxyPort", proxyConfigurationStore.GetProxyPort(), true, "The port number to connect to the proxy host on");
            yield return new ConfigurationValue("Octopus.Proxy.ProxyUsername", proxyConfigurationStore.GetProxyUsername(), true, "The username used to authenticate with the proxy host");
            // Only the password entry passes the extra final true argument, and its value is the
            // masked string, not the stored password.
            yield return new ConfigurationValue("Octopus.Proxy.ProxyPassword", ProxyPassword.ToString(), true, "The password used to authenticate with the proxy host", true);
        }

        /// <summary>
        /// Uses the same store reads as GetConfigurationValues, but UseDefaultProxy stays a bool
        /// here instead of being turned into a string.
        /// </summary>
        public override object GetConfigurationResource()
        {
            return new ProxyConfigurationResource
            {
                UseDefaultProxy = proxyConfigurationStore.GetUseDefaultProxy(),
                ProxyHostName = proxyConfigurationStore.GetProxyHost(),
                ProxyPort = proxyConfigurationStore.GetProxyPort(),
                ProxyUsername = proxyConfigurationStore.GetProxyUsername(),
                ProxyPassword = ProxyPassword
            };
        }
    }
}

/*
 * Reads proxy settings from the key-value store under fixed Octopus.Proxy keys, with no caching.
 * The four string settings are read with an empty-string default, so callers should test for
 * emptiness.
 */
using Octopus.Configuration;

namespace Octopus.Core.Configuration
{
    public class NodeProxyConfigurationStore : INodeProxyConfigurationStore
    {
        private readonly IKeyValueStore settings;

        public NodeProxyConfigurationStore(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public string GetProxyHost() => settings.Get<string>("Octopus.Proxy.ProxyHost", string.Empty);
        public string GetProxyPort() => settings.Get<string>("Octopus.Proxy.ProxyPort", string.Empty);
        public string GetProxyUsername() => settings.Get<string>("Octopus.Proxy.ProxyUsername", string.Empty);
        public string GetProxyPassword() => settings.Get<string>("Octopus.Proxy.ProxyPassword", string.Empty);
        /// <summary>
        /// Defaults to true, so a node with no stored value uses the default proxy.
        /// </summary>
        public bool GetUseDefaultProxy() => settings.Get<bool>("Octopus.Proxy.UseDefaultProxy", true);
    }
}

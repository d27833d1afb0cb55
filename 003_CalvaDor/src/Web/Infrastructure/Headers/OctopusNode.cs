/*
 * Adds one response header identifying this server node by name along with the application
 * version; the name is read once when the provider is built.
 */
using System.Collections.Generic;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using Octopus.Core.WebPortal;

namespace CalvaDor.Web.Infrastructure.Headers
{
    public class OctopusNode : IProvideResponseHeaders
    {
        readonly string nodeName;

        public OctopusNode(IServerNodeName configuration)
        {
            this.nodeName = configuration.ServerNodeName;
        }

        /// <summary>
        /// True, so Halibut connections get this header too.
        /// </summary>
        public bool AppliesToHalibutConnection => true;

        public IEnumerable<KeyValuePair<string, string>> GetHeaders(IWebConfigurationMemento webConfiguration, Dictionary<string, IEnumerable<string>> requestHeaders, bool isSecure, string? nonce = null)
        {
            // The value ignores the configuration, request headers, security flag and nonce.
            yield return new KeyValuePair<string, string>(ApiConstants.OctopusNode, $"name={nodeName}; version={OctopusApplication.Version}");
        }
    }
}

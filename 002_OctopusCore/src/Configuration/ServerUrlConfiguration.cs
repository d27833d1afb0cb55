/*
 * Works out the server's absolute base URL. An explicitly configured server URI is used when set;
 * otherwise the URL is chosen from the web listen prefixes.
 */
using System;
using System.Linq;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Core.WebPortal;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Configuration
{
    public class ServerUrlConfiguration : IServerUrlConfiguration
    {
        readonly IServerConfigurationMemento serverConfiguration;
        readonly IWebConfigurationMemento webConfiguration;

        public ServerUrlConfiguration(IServerConfigurationMemento serverConfiguration, IWebConfigurationMemento webConfiguration)
        {
            this.serverConfiguration = serverConfiguration;
            this.webConfiguration = webConfiguration;
        }

        public Uri BaseUrl
        {
            get
            {
                var serverUri = serverConfiguration.ServerUri;

                // Blank prefixes are dropped, then non-localhost prefixes sort before localhost
                // ones, and among equals those starting with https: come first. For example, from
                // an http localhost prefix, a plain http prefix and an https prefix, the https one
                // wins because both others score 1 on one key. With no usable prefix a local http
                // default is used, and any trailing slash is trimmed.
                if (string.IsNullOrEmpty(serverUri))
                    serverUri = webConfiguration.ListenPrefixes
                                           .WhereNotNullOrWhiteSpace()
                                           .OrderBy(s => s.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) != -1 ? 1 : 0)
                                           .ThenBy(s => s.IndexOf("https:", StringComparison.OrdinalIgnoreCase) != 0 ? 1 : 0)
                                           .DefaultIfEmpty("http://localhost")
                                           .First()
                                           .TrimEnd('/');

                // A configured ServerUri is not trimmed or reordered, so a relative or malformed
                // value fails here and throws.
                if (Uri.TryCreate(serverUri, UriKind.Absolute, out var serverUrl))
                    return serverUrl;

                throw new ThisShouldNeverHappenException(typeof(ServerUrlConfiguration), "Could not establish a server URI", "2024-11-18");
            }
        }
    }
}

using System;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Configuration;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Core.WebPortal;

namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified;

public static class OctoToggleRoutes
{
    /// <summary>
    /// Returns the configured server URI when it parses as absolute; otherwise derives one from the
    /// web listen prefixes.
    /// </summary>
    public static Uri ServerUri(IServerConfigurationStore serverConfigurationStore,
        IWebConfigurationMemento webConfigurationMemento)
    {
        var serverUriString = serverConfigurationStore.GetServerUri();
        if (!string.IsNullOrEmpty(serverUriString) && Uri.TryCreate(serverUriString, UriKind.Absolute, out var uri))
            return uri;

        // We don't have a value for the RootUri, build one from the webConfigurationMemento ListenPrefixes

        // When we are running in Kubernetes, the Web Portal will be bound to http:// AND https:// in the same octopus instance.
        // Since we don't have any websites that support http (and instead redirect to https), we need to make ListenPrefixes that
        // start with "https" appear first in the list.
        // THEREFORE: The following preference list is used to build the RootUri:
        //   1. Prefer an https / non-localhost address
        //   2. Then any other non-localhost address
        //   3. Then a localhost address
        var uriString = webConfigurationMemento.ListenPrefixes
            .WhereNotNullOrWhiteSpace()
            .OrderBy(s => s.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) != -1 ? 1 : 0)
            .ThenBy(s => s.IndexOf("https:", StringComparison.OrdinalIgnoreCase) != 0 ? 1 : 0)
            .DefaultIfEmpty("http://localhost")
            .First()
            .TrimEnd('/')
            .ToLowerInvariant()
            .Replace("localhost", Environment.MachineName);

        // Reached only if the chosen prefix, after the machine-name substitution, still does not
        // parse as an absolute URI.
        if (!Uri.TryCreate(uriString, UriKind.Absolute, out uri))
            throw new ThisShouldNeverHappenException(typeof(OctoToggleRoutes),
                "Could not establish a server URI or base URI", "2024-11-18");

        return uri;
    }
}

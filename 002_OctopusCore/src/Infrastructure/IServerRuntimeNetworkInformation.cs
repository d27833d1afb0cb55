/*
 * Reports what the running server listens on: web prefixes, Halibut WebSocket prefixes, and the
 * Halibut and gRPC ports. The ports and the override web server are nullable, so each can be
 * absent.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Web;

namespace Octopus.Core.Infrastructure
{
    public interface IServerRuntimeNetworkInformation
    {
        IReadOnlyList<string> ListeningWebPrefixes { get; }
        int? ListeningHalibutPort { get; }
        IReadOnlyList<string> ListeningHalibutWebSocketPrefixes { get; }
        int? ListeningGrpcPort { get; }
        WebServer? OverrideWebServer { get; }
    }
}

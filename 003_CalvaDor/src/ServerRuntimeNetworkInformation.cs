/*
 * Holds the prefixes and ports the server is listening on, written by startup code once listeners
 * bind and read by other components; for example, the gRPC startup stores its bound port through
 * SetListeningGrpcPort. The four listening getters and every setter share one lock. Each
 * collection setter copies its input into a new array, so readers get an array that is replaced as
 * a whole and never changed in place.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Infrastructure;
using CalvaDor.Extensibility.HostServices.Web;

namespace CalvaDor;

public class ServerRuntimeNetworkInformation : IServerRuntimeNetworkInformation
{
    readonly object gate = new();
    string[] listeningWebPrefixes = [];
    string[] listeningHalibutWebSocketPrefixes = [];
    /// <summary>
    /// Both ports stay null until their setter stores a value, so null means no port has been
    /// recorded yet.
    /// </summary>
    int? listeningHalibutPort;
    int? listeningGrpcPort;
    WebServer? overrideWebServer;

    public IReadOnlyList<string> ListeningWebPrefixes
    {
        get
        {
            lock (gate)
            {
                return listeningWebPrefixes;
            }
        }
    }

    public int? ListeningHalibutPort
     {
        get
        {
            lock (gate)
            {
                return listeningHalibutPort;
            }
        }
     }

    public IReadOnlyList<string> ListeningHalibutWebSocketPrefixes
    {
        get
        {
            lock (gate)
            {
                return listeningHalibutWebSocketPrefixes;
            }
        }
    }

    public int? ListeningGrpcPort
    {
        get
        {
            lock (gate)
            {
                return listeningGrpcPort;
            }
        }
    }

    public WebServer? OverrideWebServer => overrideWebServer;

    public void SetListeningWebPrefixes(IEnumerable<string> value)
    {
        lock (gate)
        {
            // ToArray takes a snapshot, so later changes to the caller's sequence do not show
            // through ListeningWebPrefixes.
            listeningWebPrefixes = value.ToArray();
        }
    }

    public void SetListeningHalibutPort(int? value)
    {
        lock (gate)
        {
            listeningHalibutPort = value;
        }
    }

    public void SetListeningHalibutWebSocketPrefixes(IEnumerable<string> value)
    {
        lock (gate)
        {
            listeningHalibutWebSocketPrefixes = value.ToArray();
        }
    }

    public void SetListeningGrpcPort(int? value)
    {
        lock (gate)
        {
            listeningGrpcPort = value;
        }
    }

    public void SetOverrideWebServer(WebServer? value)
    {
        lock (gate)
        {
            overrideWebServer = value;
        }
    }
}

/*
 * Keeps a snapshot of the server URI taken from the server configuration store, and refreshes it
 * only when Reset is called.
 */
using CalvaDor.Extensibility.HostServices.Configuration;

namespace Octopus.Core.Configuration;

public class ServerConfigurationMemento : IServerConfigurationMemento
{
    private readonly IServerConfigurationStore serverConfigurationStore;

    public ServerConfigurationMemento(IServerConfigurationStore serverConfigurationStore)
    {
        this.serverConfigurationStore = serverConfigurationStore;

        // Called here so that ServerUri is populated as soon as the object exists and never left
        // at its null! placeholder.
        Reset();
    }

    public void Reset()
    {
        ServerUri = serverConfigurationStore.GetServerUri();
    }

    public string ServerUri { get; private set; } = null!;
}

/*
 * Immutable holder for the host, port, optional endpoint type and proxy that a discovery request
 * connects with.
 */
using Halibut;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Machines.Discovery
{
    public class DiscoveryEndpointDetails
    {
        public DiscoveryEndpointDetails(string host, int port, DiscoverableEndpointType? discoverableEndpointType, ProxyDetails proxyDetails)
        {
            Host = host;
            Port = port;
            DiscoverableEndpointType = discoverableEndpointType;
            ProxyDetails = proxyDetails;
        }

        public string Host { get; }
        public int Port { get; }
        /// <summary>
        /// Nullable, so a request can carry connection details without choosing an endpoint type.
        /// </summary>
        public DiscoverableEndpointType? DiscoverableEndpointType { get; }
        public ProxyDetails ProxyDetails { get; }
    }
}

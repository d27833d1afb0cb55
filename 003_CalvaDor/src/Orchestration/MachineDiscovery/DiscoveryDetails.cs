/*
 * Holds one discovered endpoint of a given endpoint type and reads its communication style
 * straight from that endpoint.
 */
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources.Endpoints;

namespace CalvaDor.Orchestration.MachineDiscovery;

class DiscoveryDetails<T> where T : EndpointResource
{
    public DiscoveryDetails(T endpoint)
    {
        Endpoint = endpoint;
    }

    public CommunicationStyle CommunicationStyle => Endpoint.CommunicationStyle;
    public T Endpoint { get; }
}

/*
 * Sends an endpoint discovery request to a discoverer chosen by the requested endpoint type and
 * returns the endpoint it finds. Active and passive Tentacle requests share one discovery. That
 * discovery is built on each call with the logger and Halibut runtime, and it uses the proxy
 * details carried in the request. SSH discovery instead takes the separate proxy argument and asks
 * for SHA256 fingerprints. Any other type ends in an exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using Serilog;

namespace CalvaDor.Orchestration.MachineDiscovery;

public class EndpointDiscovery : IEndpointDiscovery
{
    private readonly ILogger logger;
    private readonly IHalibutRuntime halibut;

    public EndpointDiscovery(ILogger logger, IHalibutRuntime halibut)
    {
        this.logger = logger;
        this.halibut = halibut;
    }

    public async Task<EndpointResource> Discover(DiscoveryEndpointDetails endpointDetails, Proxy proxy, CancellationToken cancellationToken)
    {
        switch (endpointDetails.DiscoverableEndpointType)
        {
            case DiscoverableEndpointType.TentacleActive:
            case DiscoverableEndpointType.TentaclePassive:
                var details = await new TentacleDiscovery(logger, halibut).Discover(endpointDetails.Host, endpointDetails.Port,
                    endpointDetails.ProxyDetails, cancellationToken);
                return details.Endpoint;
            case DiscoverableEndpointType.Ssh:
                return new SshEndpointDiscovery().Discover(endpointDetails.Host, endpointDetails.Port, proxy, FingerPrintFormat.SHA256).Endpoint;
        }

        // Reached only when the type matched no case above, because every case returns; the
        // message carries the unmatched value.
        throw new ArgumentOutOfRangeException($"Unknown DiscoveryEndpointType {endpointDetails.DiscoverableEndpointType}");
    }
}

/*
 * Discovers an endpoint from its details through a given proxy and returns its endpoint resource
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.Features.Machines;

public interface IEndpointDiscovery
{
    Task<EndpointResource> Discover(
        DiscoveryEndpointDetails endpointDetails,
        Proxy proxy,
        CancellationToken cancellationToken);
}

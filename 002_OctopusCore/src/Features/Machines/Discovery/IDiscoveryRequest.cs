/*
 * A discovery request has an id and endpoint details.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Features.Machines.Discovery;

public interface IDiscoveryRequest : IId
{
    DiscoveryEndpointDetails EndpointDetails { get; }
}

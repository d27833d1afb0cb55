/*
 * Builds an endpoint resource from an endpoint. It returns a ValueTask, so it can complete without
 * awaiting.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public interface ICreateEndpointResourceFromEndpoint
    {
        ValueTask<EndpointResource> Create(Endpoint source, CancellationToken cancellationToken);
    }
}

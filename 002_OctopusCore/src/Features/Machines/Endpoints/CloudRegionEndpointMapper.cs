/*
 * Converts cloud region endpoints between the domain model and the API resource, in both
 * directions. DefaultWorkerPoolId is the only value carried across.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Proxies;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class CloudRegionEndpointMapper : IMapEndpoint
    {
        public ValueTask<EndpointResource> MapToResource(Endpoint model, CancellationToken cancellationToken)
        {
            // Casting directly means any other endpoint type throws InvalidCastException instead
            // of returning a resource.
            var result = (CloudRegionEndpoint)model;
            return ValueTask.FromResult<EndpointResource>(new CloudRegionEndpointResource
            {
                DefaultWorkerPoolId = result.DefaultWorkerPoolId,
            });
        }

        public ValueTask<Endpoint> CreateModel(EndpointResource resource, Endpoint? existing,
            CancellationToken cancellationToken)
        {
            var cloudResourceEndpoint = MapEndpointHelper.CastEndpointResource<CloudRegionEndpointResource>(resource);
            // The existing endpoint is only checked for its type. None of its values carry over,
            // because the returned endpoint is built entirely from the resource.
            if (existing != null) MapEndpointHelper.AssertEndpointIsCorrectType<CloudRegionEndpoint>(existing);

            return ValueTask.FromResult<Endpoint>(new CloudRegionEndpoint
            {
                DefaultWorkerPoolId = cloudResourceEndpoint.DefaultWorkerPoolId
            });
        }
    }
}

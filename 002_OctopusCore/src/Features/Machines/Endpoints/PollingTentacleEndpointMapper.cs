/*
 * Maps a polling tentacle endpoint between model and resource. CreateModel checks the type of any
 * existing endpoint, validates synchronously without proxy lookups, and returns a new model with
 * trimmed Uri and Thumbprint.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class PollingTentacleEndpointMapper : IMapEndpoint
    {
        public ValueTask<EndpointResource> MapToResource(Endpoint model, CancellationToken cancellationToken)
        {
            // The direct cast throws InvalidCastException for any other endpoint type.
            var castedModel = (PollingTentacleEndpoint)model;
            return ValueTask.FromResult((EndpointResource)new PollingTentacleEndpointResource()
            {
                Uri = castedModel.Uri.ToString(),
                Thumbprint = castedModel.Thumbprint
            });
        }

        public ValueTask<Endpoint> CreateModel(EndpointResource resource, Endpoint existing, CancellationToken cancellationToken)
        {
            var castedResource = resource.CastEndpointResource<PollingTentacleEndpointResource>();

            if (existing is not null)
                existing.AssertEndpointIsCorrectType<PollingTentacleEndpoint>();

            TentacleEndpointResourceValidator.ValidateResource(castedResource);

            return ValueTask.FromResult((Endpoint)new PollingTentacleEndpoint()
            {
                // Trimming happens before parsing, and new Uri throws if the trimmed text is not
                // an absolute URI.
                Uri = new Uri(castedResource.Uri.Trim()),
                Thumbprint = castedResource.Thumbprint.Trim(),
                UpgradeLocked = castedResource.TentacleVersionDetails?.UpgradeLocked ?? false
            });
        }
    }
}

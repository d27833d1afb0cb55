/*
 * Maps a listening tentacle endpoint between its stored model and its API resource. Input is
 * validated through the shared tentacle validator, which is given proxy lookups, before a new
 * model is built from trimmed values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class ListeningTentacleEndpointMapper : IMapEndpoint
    {
        readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;
        public ListeningTentacleEndpointMapper(IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore)
        {
            this.proxyDocumentStore = proxyDocumentStore;
        }

        public ValueTask<EndpointResource> MapToResource(Endpoint model, CancellationToken cancellationToken)
        {
            // The direct cast throws InvalidCastException if the caller passes another endpoint
            // type.
            var castedModel = (ListeningTentacleEndpoint)model;
            return ValueTask.FromResult((EndpointResource)new ListeningTentacleEndpointResource()
            {
                Uri = castedModel.Uri.ToString(),
                Thumbprint = castedModel.Thumbprint,
                ProxyId = castedModel.ProxyId
            });
        }

        public async ValueTask<Endpoint> CreateModel(EndpointResource resource, Endpoint existing, CancellationToken cancellationToken)
        {
            var castedResource = resource.CastEndpointResource<ListeningTentacleEndpointResource>();
            // An existing endpoint is only checked for its type, and none of its values are
            // carried into the returned model.
            if (existing is not null)
                existing.AssertEndpointIsCorrectType<ListeningTentacleEndpoint>();

            await TentacleEndpointResourceValidator.ValidateResourceAsync(proxyDocumentStore, castedResource, cancellationToken);

            return new ListeningTentacleEndpoint
            {
                Uri = new Uri(castedResource.Uri.Trim()),
                Thumbprint = castedResource.Thumbprint.Trim(),
                ProxyId = castedResource.ProxyId,
                UpgradeLocked = castedResource.TentacleVersionDetails?.UpgradeLocked ?? false
            };
        }
    }
}

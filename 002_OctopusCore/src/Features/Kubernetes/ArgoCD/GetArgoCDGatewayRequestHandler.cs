/*
 * Returns a single Argo CD gateway by id. The stored gateway document is loaded from the read-only
 * store and mapped to its resource form for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class GetArgoCDGatewayRequestHandler : IHandleRequest<GetArgoCDGatewayRequest, GetArgoCDGatewayResponse>
    {
        readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> documentStore;

        public GetArgoCDGatewayRequestHandler(IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> documentStore) {
            this.documentStore = documentStore;
        }

        public async Task<GetArgoCDGatewayResponse> Handle(GetArgoCDGatewayRequest request, CancellationToken cancellationToken)
        {
            var gateway = await documentStore.GetAsync(request.Id, cancellationToken);
            // The ToArgoCDGatewayResource extension does the mapping, and this handler adds no
            // filtering of its own.
            return new GetArgoCDGatewayResponse(gateway.ToArgoCDGatewayResource());
        }
    }
}

/*
 * Serves one stored Kubernetes resource manifest to the frontend. The handler loads the manifest
 * document by id and passes that document to the content loader to get sanitized content. It then
 * maps the document and that content into the response resource. The document has to be fetched
 * first because the loader takes the document itself as input.
 */
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.Mapping;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff;

public class GetKubernetesResourceManifestByIdBffRequestHandler : IHandleRequest<GetKubernetesResourceManifestByIdBffRequest, GetKubernetesResourceManifestByIdBffResponse>
{
    readonly IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> resourceManifestDocumentStore;
    readonly IKubernetesResourceManifestContentLoader kubernetesResourceManifestContentLoader;

    public GetKubernetesResourceManifestByIdBffRequestHandler(IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> resourceManifestDocumentStore,
        IKubernetesResourceManifestContentLoader kubernetesResourceManifestContentLoader)
    {
        this.resourceManifestDocumentStore = resourceManifestDocumentStore;
        this.kubernetesResourceManifestContentLoader = kubernetesResourceManifestContentLoader;
    }

    public async Task<GetKubernetesResourceManifestByIdBffResponse> Handle(GetKubernetesResourceManifestByIdBffRequest request, CancellationToken cancellationToken)
    {
        // No null check follows, so the rest of the method relies on the store returning a
        // document for request.Id.
        var resourceManifest = await resourceManifestDocumentStore.GetAsync(request.Id, cancellationToken);

        // Only the content returned by LoadSafeManifestContent reaches the response; the handler
        // never reads the attachment itself.
        var sanitizedManifestContent = await kubernetesResourceManifestContentLoader.LoadSafeManifestContent(resourceManifest, cancellationToken);
        
        return new GetKubernetesResourceManifestByIdBffResponse(resourceManifest.ToKubernetesResourceManifestResource(sanitizedManifestContent));
    }
}

/*
 * Fetches a single proxy by the raw value of the requested id and returns it mapped to a proxy
 * resource.
 */
using Octopus.Core.Features.Proxies.Mapping;
using Octopus.Core.Features.Proxies.MessageContracts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Proxies;

public class GetProxyByIdRequestHandler : 
    IHandleRequest<GetProxyByIdRequest, GetProxyByIdResponse>
{
    readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;

    public GetProxyByIdRequestHandler(IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore)
    {
        this.proxyDocumentStore = proxyDocumentStore;
    }

    public async Task<GetProxyByIdResponse> Handle(GetProxyByIdRequest request, CancellationToken cancellationToken)
    {
        var proxy = await proxyDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        // The mapping turns a null host or name into an empty string and exposes only whether a
        // password is set.
        return new GetProxyByIdResponse(proxy.ToProxyResource());
    }
}

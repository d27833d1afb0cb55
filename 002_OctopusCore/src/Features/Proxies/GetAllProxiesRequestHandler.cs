/*
 * Returns every proxy as a resource sorted by name. It reads all proxies from the read-only store
 * through its full-table cache, maps each one to a resource, orders the resources by Name and
 * returns them as an array.
 */
using Octopus.Core.Features.Proxies.MessageContracts;
using Octopus.Core.Features.Proxies.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Proxies
{
    public class GetAllProxiesRequestHandler: IHandleRequest<GetAllProxiesRequest, GetAllProxiesResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Machines.Proxy, string> proxyDocumentStore;

        public GetAllProxiesRequestHandler(IReadOnlyDocumentStore<Model.Machines.Proxy, string> proxyDocumentStore)
        {
            this.proxyDocumentStore = proxyDocumentStore;
        }

        public async Task<GetAllProxiesResponse> Handle(GetAllProxiesRequest request, CancellationToken cancellationToken)
        {
            var proxies = await proxyDocumentStore
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);

            // OrderBy sorts ascending by Name and is deferred until ToArray runs below. An empty
            // store gives an empty array.
            var resources = proxies.Select(p => p.ToProxyResource()).OrderBy(a => a.Name);

            return new GetAllProxiesResponse(resources.ToArray());
        }
    }
}

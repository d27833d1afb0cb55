/*
 * Returns every lifecycle as a resource, sorted by name, with no filtering or paging.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles;

namespace Octopus.Core.Features.Lifecycles;

public class GetAllLifecyclesRequestHandler : IHandleRequest<GetAllLifecyclesRequest, GetAllLifecyclesResponse>
{
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;

    public GetAllLifecyclesRequestHandler(IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore)
    {
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    public async Task<GetAllLifecyclesResponse> Handle(GetAllLifecyclesRequest request, CancellationToken cancellationToken)
    {
        // The whole lifecycle set is loaded through WithFullTableCache().Query() into one list,
        // and nothing is filtered here.
        var lifecycles = await lifecycleDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
        // Sorting runs in memory on the mapped resources' Name after mapping, and OrderBy keeps
        // the store's order for equal names.
        var resourceList = lifecycles.Select(l => l.ToLifecycleResource()).OrderBy(a => a.Name);
        return new GetAllLifecyclesResponse(resourceList.ToArray());
    }
}

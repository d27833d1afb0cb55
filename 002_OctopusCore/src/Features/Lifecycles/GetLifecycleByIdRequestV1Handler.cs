/*
 * Answers GetLifecycleByIdRequestV1 by reading a lifecycle from the read-only store with the raw
 * value of the request's id, then mapping it with ToLifecycleResource. Only the id is passed to
 * the store; the request's SpaceId is not read here. The response wraps the mapped resource.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Lifecycles;

namespace Octopus.Core.Features.Lifecycles;

/// <summary>
/// Loads one lifecycle of the space by its id and maps it to its resource.
/// </summary>
class GetLifecycleByIdRequestV1Handler : IHandleRequest<GetLifecycleByIdRequestV1, GetLifecycleByIdResponseV1>
{
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;

    public GetLifecycleByIdRequestV1Handler(IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore)
    {
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    public async Task<GetLifecycleByIdResponseV1> Handle(GetLifecycleByIdRequestV1 request, CancellationToken cancellationToken)
    {
        // The store is typed to Lifecycle, so only that kind of lifecycle is read here.
        var lifecycle = await lifecycleDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        return new GetLifecycleByIdResponseV1(lifecycle.ToLifecycleResource());
    }
}

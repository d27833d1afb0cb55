/*
 * Lists one space's interruptions as a paginated collection of resources, newest first. Filters on
 * space, ids, related document and pending status are composed onto one query. A single paged
 * fetch then returns both the page and the total count. That count, together with skip and take,
 * feeds the paging links built from the space's interruptions index route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.InterruptionMappings;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Interruptions;

public class ListInterruptionsRequestHandler : IHandleRequest<ListInterruptionsRequest, ListInterruptionsResponse>
{
    readonly IReadOnlyDocumentStore<Interruption, string> interruptionStore;
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
    readonly ICreateInterruptionResourceFromInterruption resourceCreator;

    public ListInterruptionsRequestHandler(
        IReadOnlyDocumentStore<Interruption, string> interruptionStore,
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        ICreateInterruptionResourceFromInterruption resourceCreator)
    {
        this.interruptionStore = interruptionStore;
        this.serverTaskStore = serverTaskStore;
        this.resourceCreator = resourceCreator;
    }

    public async Task<ListInterruptionsResponse> Handle(ListInterruptionsRequest request, CancellationToken cancellationToken)
    {
        // Paging is applied before mapping, so only the requested page is turned into resources,
        // while the count still covers every match in the space.
        var skip = request.Skip ?? 0;
        // With neither Skip nor Take set, the first 30 matches are returned; Skip 30 with Take 30
        // returns the next 30.
        var take = request.Take ?? 30;
        var query = interruptionStore.Query().Where(x => x.SpaceId == request.SpaceId).FilterByIds(request.Ids);
        // Keeps only interruptions whose RelatedDocumentIds contain the given id; a blank or
        // whitespace value adds no filter.
        if (!string.IsNullOrWhiteSpace(request.Regarding))
            query = query.Where(x => x.RelatedDocumentIds.Contains(request.Regarding));
        // Comparing with true means both null and false leave interruptions of every status in the
        // list.
        if (request.PendingOnly == true)
            query = query.Where(x => x.Status == InterruptionStatus.Pending);
        // Ordering happens before paging, so the first page holds the most recently created
        // interruptions.
        var (interruptions, count) = await query.OrderByDescending(x => x.Created).ToListWithCountAsync(skip, take, cancellationToken);

        return new ListInterruptionsResponse(interruptions.Select(i => resourceCreator.Create(i))
            .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Interruptions.Index, skip, take, count, request));
    }
}

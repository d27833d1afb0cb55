/*
 * Returns the newest events that match a wide set of filters, limited to those the caller may
 * view, as a single page. The database query runs as the system, without the caller's permissions.
 * Rows are then streamed newest first, and per-event view checks run in memory. Taking stops once
 * the page size is reached.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events.Bff.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.EventMappings;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Events.Bff;

public class GetUnpaginatedEventsBffRequestHandler :
    IHandleRequest<GetUnpaginatedEventsBffRequest, GetUnpaginatedEventsBffResponse>
{
    // If null then currently use 100 as page size
    const int DefaultPageSize = 100;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IAccessChecker<Event> accessChecker;
    readonly IEventsQuery eventsQuery;
    readonly IReadOnlyDocumentStore<Project, string> projectsStore;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;

    public GetUnpaginatedEventsBffRequestHandler(IOctopusQueryExecutor queryExecutor, IAccessChecker<Event> accessChecker, IEventsQuery eventsQuery, IReadOnlyDocumentStore<Project, string> projectsStore, ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        this.queryExecutor = queryExecutor;
        this.accessChecker = accessChecker;
        this.eventsQuery = eventsQuery;
        this.projectsStore = projectsStore;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
    }

    public async Task<GetUnpaginatedEventsBffResponse> Handle(GetUnpaginatedEventsBffRequest bffRequest,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Type-level check first; individual events are checked again below.
        accessChecker.ThrowIfCannotViewDocumentType();

        // The query runs with system rights, so the per-event CanView filter further down is what
        // limits results to the caller.
        var systemRunQueryExecutor = queryExecutor.AsSystemRunner();

        // Copied to a list so the single User can be appended without touching the request. For
        // example, Users ["a"] with User "b" queries ["a", "b"].
        var users = bffRequest.Users.ToList();

        if (bffRequest.User != null)
        {
            users.Add(bffRequest.User);
        }

        // A null Take falls back to 100.
        var pageSize = bffRequest.Take ?? DefaultPageSize;
        var paginatedResultEvents = eventsQuery.For(
                systemRunQueryExecutor,
                bffRequest.IncludeInternalEvents,
                bffRequest.Regarding.ToList(),
                bffRequest.RegardingAny.ToList(),
                bffRequest.From,
                bffRequest.To,
                users,
                bffRequest.Projects.ToList(),
                bffRequest.Environments.ToList(),
                bffRequest.EventGroups.ToList(),
                bffRequest.EventCategories.ToList(),
                bffRequest.Tags.ToList(),
                bffRequest.Tenants.ToList(),
                bffRequest.DocumentTypes.ToList(),
                bffRequest.FromAutoId,
                bffRequest.ToAutoId,
                bffRequest.EventAgents.ToList(),
                bffRequest.ProjectGroups.ToList(),
                projectsStore,
                canonicalTagNameMapper)
            .FilterByIdCsv(bffRequest.Ids)
            .OrderByDescending(e => e.Occurred)
            .ThenByDescending(e => e.AutoId)
            .AsNoTracking()
            .AsEnumerable() //Forcing this query to execute here to move the permission checker out of EF
            .Where(e => accessChecker.CanView(e).IsAllowed)
            .Take(pageSize)
            .ToArray()
            .Select(e => e.ToEventResource())
            .ToList();

        // Skip is fixed at 0, and totalItems is the count actually returned, so it never exceeds
        // pageSize.
        return new GetUnpaginatedEventsBffResponse(paginatedResultEvents.ToPaginatedCollection(
            Route.Api.ForMixed().Events.Index,
            skip: 0,
            take: pageSize,
            totalItems: paginatedResultEvents.Count, objectToInspectForAdditionalParameters: null)
        );
    }
}

/*
 * Searches events with the caller's own query executor, newest first, and pages the results in the
 * database. It then loads all users referenced by that page in one batch. Each event resource is
 * enriched with its user's avatar and service flag.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events.Bff.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.EventMappings;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Events.Bff;

public class SearchEventsBffRequestHandler : IHandleRequest<SearchEventsBffRequest, SearchEventsBffResponse>
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IEventsQuery eventsQuery;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;

    public SearchEventsBffRequestHandler(IOctopusQueryExecutor queryExecutor, IEventsQuery eventsQuery, IReadOnlyDocumentStore<Project, string> projectDocumentStore, ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        this.queryExecutor = queryExecutor;
        this.eventsQuery = eventsQuery;
        this.projectDocumentStore = projectDocumentStore;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
    }

    public async Task<SearchEventsBffResponse> Handle(SearchEventsBffRequest request, CancellationToken cancellationToken)
    {
        // For example, Skip 60 with no Take gives skip 60 and take 30.
        var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: 30);

        // Internal events are always included and the Regarding filter is always empty. Paging
        // happens in the database, after the descending Occurred/AutoId ordering.
        var results = await eventsQuery.For(
                queryExecutor,
                true,
                [],
                request.RegardingAny.ToList(),
                request.From,
                request.To,
                request.Users.ToList(),
                request.Projects.ToList(),
                request.Environments.ToList(),
                request.EventGroups.ToList(),
                request.EventCategories.ToList(),
                request.Tags.ToList(),
                request.Tenants.ToList(),
                request.DocumentTypes.ToList(),
                fromAutoId: null,
                toAutoId: null,
                request.EventAgents.ToList(),
                request.ProjectGroups.ToList(),
                projectDocumentStore,
                canonicalTagNameMapper)
            .OrderByDescending(e => e.Occurred)
            .ThenByDescending(e => e.AutoId)
            .AsNoTracking()
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

        // Deduplicated, so a page of many events by one user loads that user once.
        var userIds = results.Select(e => e.UserId).ToHashSet();
        var users = await queryExecutor.LoadManyAsync<User, UserId>(userIds, cancellationToken);
        // Keyed by id so each event's user is found without a further query.
        var userLookup = users.ToDictionary(u => u.Id);

        return new SearchEventsBffResponse(results.Select(e =>
        {
            // When the user was not loaded, user stays null and is passed as null to both mappers.
            userLookup.TryGetValue(e.UserId, out var user);
            return e.ToEventResource()
                .MapAvatar(user)
                .MapIsService(user);
        }).ToArray());
    }
}

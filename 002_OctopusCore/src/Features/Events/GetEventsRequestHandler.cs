/*
 * Serves a filtered, paged list of events, either as CSV rows or as enriched event resources.
 * Handle merges the user filters and passes every request filter to eventsQuery.For, which builds
 * a query. It then narrows that query by the Ids string, sorts it newest first and fetches one
 * page together with the total match count. CSV requests map rows straight to EventCsvResource.
 * Otherwise GetEventResources loads the page's users in one store query and adds avatar,
 * service-account and change-detail data to each resource, and the result is wrapped in a
 * paginated collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.EventMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Events
{
    class GetEventsRequestHandler : IHandleRequest<GetEventsRequest, GetEventsResponse>
    {
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        readonly IEventsQuery eventsQuery;
        readonly IOctopusQueryExecutor queryExecutor;

        public GetEventsRequestHandler(
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IEventsQuery eventsQuery,
            IOctopusQueryExecutor queryExecutor,
            IReadOnlyDocumentStore<User, UserId> userDocumentStore)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.projectDocumentStore = projectDocumentStore;
            this.eventsQuery = eventsQuery;
            this.queryExecutor = queryExecutor;
            this.userDocumentStore = userDocumentStore;
        }

        public async Task<GetEventsResponse> Handle(GetEventsRequest request, CancellationToken cancellationToken)
        {
            // Users is copied into a mutable list so the single User value can be appended without
            // changing the request. A user given in both places appears twice in the filter.
            var eventUserIds = request.Users.ToList();

            if (request.User != null)
            {
                eventUserIds.Add(request.User);
            }

            // The defaults used when Skip or Take is null are set inside GetPaginationValues, not
            // here.
            var (skip, take) = request.GetPaginationValues();
            var asCsv = request.AsCsv;
            // A null ExcludeDifference counts as false.
            var excludeDifference = request.ExcludeDifference.HasValue && request.ExcludeDifference.Value;

            // Filters, the id filter, ordering and paging are all composed before
            // ToListWithCountAsync runs the query. The arguments are positional, so their order
            // must match For's parameters. Sorting by Occurred and then by AutoId, both
            // descending, gives a stable newest-first order, so events that share a timestamp keep
            // their places across pages. For CSV, take becomes int.MaxValue. For example, skip 0
            // and take 30 with AsCsv set returns every matching event, not 30.
            var (eventsList, totalEventsCount) = await eventsQuery.For(queryExecutor, request.IncludeInternalEvents,
                                                      request.Regarding.ToList(), request.RegardingAny.ToList(), request.From, request.To, eventUserIds, request.Projects.ToList(),
                                                      request.Environments.ToList(), request.EventGroups.ToList(), request.EventCategories.ToList(),
                                                      request.Tags.ToList(), request.Tenants.ToList(),
                                                      request.DocumentTypes.ToList(), request.FromAutoId, request.ToAutoId,
                                                      request.EventAgents.ToList(), request.ProjectGroups.ToList(),
                                                      projectDocumentStore, canonicalTagNameMapper
                                                  )
                                                  .FilterByIdCsv(request.Ids)
                                                  .AsNoTracking()
                                                .OrderByDescending(e => e.Occurred)
                                                .ThenByDescending(e => e.AutoId)
                                                .ToListWithCountAsync(skip, asCsv ? int.MaxValue : take, cancellationToken);

            // The CSV branch does no user lookup and builds no pagination links, and
            // totalEventsCount is not used.
            if (asCsv)
            {
                return new GetEventsResponse()
                {
                    EventsCsvResource = eventsList.Select(e => e.ToEventCsvResource())
                };
            }

            var eventResources = await GetEventResources(eventsList, excludeDifference, cancellationToken);

            // Passing the overall match count rather than the page size lets the collection report
            // how many events match in total.
            return new GetEventsResponse()
            {
                PaginatedEvents = eventResources
                    .ToPaginatedCollection(
                        Route.Api.ForMixed().Events.Index,
                        skip,
                        take,
                        totalEventsCount,
                        request
                    )
            };
        }
        
        /// <summary>
        /// Loads the users for the whole page in one query instead of one query per event. Both
        /// Select calls are deferred, so ToEventResource and the Map calls run only when the caller
        /// enumerates the result, and they run again on each enumeration.
        /// </summary>
        async Task<IEnumerable<EventResource>> GetEventResources(IReadOnlyCollection<Event> eventsList, bool excludeDifference, CancellationToken cancellationToken)
        {
            // Distinct keeps the user filter short when one user is behind many events on the
            // page.
            var eventUserIds = eventsList.Select(e => e.UserId).Distinct();
            var eventResources = eventsList.Select(e => e.ToEventResource());

            var userList = await userDocumentStore
                .ForSystemContext()
                .Query()
                .Where(u => eventUserIds.Contains(u.Id))
                .ToListAsync(cancellationToken);

            return eventResources
                .Select(e =>
                {
                    // The user's typed Id is compared by its string Value. The result is null when
                    // no stored user matches, and the Map methods then receive null.
                    // SingleOrDefault throws if two loaded users share an id.
                    var user = userList.SingleOrDefault(u => u.Id.Value == e.UserId);
                    return e.MapAvatar(user)
                        .MapIsService(user)
                        .MapChangeDetails(excludeDifference);
                });
        }
    }
}

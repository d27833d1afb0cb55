using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.Tags;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerTasks
{
    /// <summary>
    /// Returns one page of filtered tasks plus per-state counts for this space and for other
    /// spaces.
    /// </summary>
    public class ListServerTasksRequestHandler : IHandleRequest<ListServerTasksRequest, ListServerTasksResponse>
    {
        readonly IReadOnlyDocumentStore<ServerTask, string> store;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly SpacePartitionsDefinition definition;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly ICreateTaskResourceFromServerTask createTaskResourceFromServerTask;

        public ListServerTasksRequestHandler(IReadOnlyDocumentStore<ServerTask, string> store,
            IOctopusQueryExecutor queryExecutor,
            SpacePartitionsDefinition definition,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            ICreateTaskResourceFromServerTask createTaskResourceFromServerTask)
        {
            this.store = store;
            this.queryExecutor = queryExecutor;
            this.definition = definition;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.createTaskResourceFromServerTask = createTaskResourceFromServerTask;
        }

        public async Task<ListServerTasksResponse> Handle(ListServerTasksRequest request, CancellationToken cancellationToken)
        {
            // Some details come from other places we need to filter on, so we build up query sources for those
            var interruptions = queryExecutor.WithoutScoping(null).Query<Interruption>();
            // Interruption and tenant sources are unscoped because the request filters may refer
            // to them.
            var tenants = queryExecutor.WithoutScoping(null).Query<Model.Tenants.Tenant>();

            var query = store.Query()
                                   .FilterBy(request, canonicalTagNameMapper, interruptions, tenants);

            // Defaults to the first 30 tasks when the request sets no paging.
            var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: 30);

            // Keep in mind that QueueTime is a DateTimeOffset, with our SimpleQuery SpecialType.DateTimeOffset => Epoch (MillisecondsSinceEpoch)
            var (serverTasks, total) = await query.OrderByDescending(s => s.QueueTime) // -- Most recently queued is first (ignore start time, we want to see any queued tasks at the top)
                                                  .ThenByDescending(s => s.Id) // -- Prefer newer task id
                                                  .ToListWithCountAsync(skip, take, cancellationToken);

            // Sorted again after mapping with the same keys as the query, so the page order holds
            // whatever order CreateMany returns.
            var result = new TaskResourceCollection(
                (await createTaskResourceFromServerTask.CreateMany(serverTasks, cancellationToken))
                                                      .OrderByDescending(s => s.QueueTime)
                                                      .ThenByDescending(s => s.Id)
                                                      .ToPaginatedCollection(Route.Api.ForMixed().Tasks.Index,
                                                          skip,
                                                          take,
                                                          total,
                                                          request));

            // Get stats for the current spaces
            var otherSpaceStats = ActiveTaskQueries.GetStatisticsForSpaces(queryExecutor, definition);
            // Numbers for active states will be wrong in that they don't include interruptions in other spaces.
            // But this is such a corner case that it's expected to be acceptable.
            var multipleSpaceStats = ActiveTaskQueries.GetStatisticsForSpacesOtherThan(queryExecutor, definition);

            // The above statistics ignore state filters. We overwrite those stats
            // with queries ignoring the state filter, but taking everything else into account.
            OverwriteStatistics(result.TotalCounts, otherSpaceStats);
            // Both dictionaries are replaced state by state; states missing from the statistics
            // keep whatever count the collection already held.
            OverwriteStatistics(result.TotalCountsInOtherSpaces, multipleSpaceStats);

            return new ListServerTasksResponse(result);
        }

        /// <summary>
        /// A row's count replaces any existing count for that state instead of adding to it.
        /// </summary>
        static void OverwriteStatistics(IDictionary<string, int> countsDictionary, IEnumerable<ActiveTaskQueries.StatisticsQueryRow> statistics)
        {
            // OverwriteStatistics because the caller may have already set active states (including B/Cancelling) and
            // we want to overwrite this with totals not including the state filter
            foreach (var row in statistics)
            {
                // Rows without a state are skipped, since a null key cannot be stored in the
                // dictionary.
                if (row.State is not null)
                {
                    countsDictionary[row.State] = row.Counter;
                }
            }
        }
    }
}

/*
 * Produces the statistics shown beside a filtered server task list: how many matching tasks are
 * executing, how many are queued, and how many are held by a pending interruption, plus per-state
 * totals for spaces other than the current one. Handle applies the request filters once to the
 * task store and reuses that deferred query for three separate counts, so every count reflects the
 * same filters. Interruptions and tenants are queried without scoping because the filters and the
 * approval count read them. The other-space totals come from two queries merged into a default
 * statistics dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;

namespace Octopus.Core.Features.ServerTasks.Bff;

public class GetServerTaskStatisticsBffRequestHandler : IHandleRequest<GetServerTaskStatisticsBffRequest, GetServerTaskStatisticsBffResponse>
{
    readonly IReadOnlyDocumentStore<ServerTask, string> store;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    readonly SpacePartitionsDefinition definition;
    readonly IClock clock;

    public GetServerTaskStatisticsBffRequestHandler(IReadOnlyDocumentStore<ServerTask, string> store, IOctopusQueryExecutor queryExecutor, ICanonicalTagNameMapper canonicalTagNameMapper, SpacePartitionsDefinition definition, IClock clock)
    {
        this.store = store;
        this.queryExecutor = queryExecutor;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.definition = definition;
        this.clock = clock;
    }

    public async Task<GetServerTaskStatisticsBffResponse> Handle(GetServerTaskStatisticsBffRequest request, CancellationToken cancellationToken)
    {
        var remainingQueueTime = await GetRemainingQueueTime(cancellationToken);

        // The filters may refer to interruptions and tenants, so those sources are unscoped.
        var interruptions = queryExecutor.WithoutScoping(null).Query<Interruption>();
        var tenants = queryExecutor.WithoutScoping(null).Query<Model.Tenants.Tenant>();

        // Every count is taken over the same filtered tasks as the task list.
        var filteredTasks = store.Query().FilterBy(request, canonicalTagNameMapper, interruptions, tenants);

        // Each Where composes a new query on the shared filtered source, so the running and
        // waiting numbers are two separately executed counts.
        var running = await filteredTasks.Where(t => t.State == ServerTaskState.Executing).CountAsync(cancellationToken);
        var waiting = await filteredTasks.Where(t => t.State == ServerTaskState.Queued).CountAsync(cancellationToken);

        // Tasks held by a pending interruption (a manual intervention or guided failure) are the
        // ones that need approval.
        var pendingInterruptionTaskIds = interruptions
            .Where(i => i.Status == InterruptionStatus.Pending)
            .Select(i => i.TaskId);
        // The pending interruption ids are not materialised first but stay part of this count
        // query. A task with several pending interruptions is still counted once, because the
        // filter is applied to tasks.
        var needsApproval = await filteredTasks.Where(t => pendingInterruptionTaskIds.Contains(t.Id)).CountAsync(cancellationToken);

        var response = new GetServerTaskStatisticsBffResponse(running, waiting, needsApproval, remainingQueueTime, GetTotalCountsInOtherSpaces());

        return response;
    }

    /// <summary>
    /// Starts from the default statistics, so states absent from the query rows keep their default
    /// entries, then copies in each row's counter. The single blocked-queue row is appended last,
    /// so if its state matches a row from the first query, its counter overwrites that one.
    /// </summary>
    Dictionary<string, int> GetTotalCountsInOtherSpaces()
    {
        var unscopedStats = ActiveTaskQueries.GetStatisticsForSpacesOtherThan(queryExecutor, definition);
        var unscopedBlockedStats = ActiveTaskQueries.GetUnblockedQueueForSpacesOtherThan(queryExecutor, definition);

        var unscopedCounts = TaskStatistics.CreateDefaultStatistics();
        foreach (var row in unscopedStats.Append(unscopedBlockedStats))
        {
            // Rows with a null state are skipped because a null dictionary key would throw.
            if (row.State is not null)
                unscopedCounts[row.State] = row.Counter;
        }

        return unscopedCounts;
    }

    async Task<TimeSpan> GetRemainingQueueTime(CancellationToken cancellationToken)
    {
        return TimeSpan.MaxValue;
    }
}

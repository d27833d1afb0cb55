using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;
using static Octopus.Core.Features.ServerTasks.Bff.MessageContracts.GetServerTaskStatisticsBffResponse;

namespace Octopus.Core.Features.ServerTasks.Bff;

/// <summary>
/// Builds the summary of active tasks and pending interruptions across the server.
/// </summary>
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

        var unscopedInterruptionQuery = store.AsQueryable<Interruption>();

        if (!string.IsNullOrEmpty(request.OwnerId))
        {
            unscopedInterruptionQuery = unscopedInterruptionQuery.Where(m => m.Owner == request.OwnerId);
        }

        // When true, the filter keeps only the caller's interruptions; when false, it uses the
        // owner id, and if that equals the user id it still keeps the caller's own, otherwise it
        // keeps everyone else's.
        if (request.IsViewingOwnInterruption.HasValue)
        {
            var resolvedOwnerId = request.IsViewingOwnInterruption.Value ? (request.UserId ?? string.Empty) : request.OwnerId;

            unscopedInterruptionQuery = resolvedOwnerId == request.UserId ? unscopedInterruptionQuery.Where(z => z.Owner == request.UserId) : unscopedInterruptionQuery.Where(z => z.Owner != request.UserId);
        }

        // Counts every incomplete interruption from the unfiltered store, so the owner filters
        // above do not affect this count.
        var interruptionCounts = await store.AsQueryable<Interruption>().Where(m => m.CompletedTime == null)
                                            .Select(m => new { m.Id, m.TaskId })
                                            .CountDocumentsAsync(cancellationToken);

        // Incomplete interruptions joined to their tasks and split on whether the interruption has
        // a form; a task with several interruptions can appear in both groups.
        var unscopedTaskQueueQuery = from i in store.AsQueryable<Interruption>()
                                     join t in store.AsQueryable<ServerTask>() on i.TaskId equals t.Id
                                     where i.CompletedTime == null
                                     group t by i.Form != null
                                     into iGroup
                                     select new
                                     {
                                         HasInterruptionsWithForm = iGroup.Key,
                                         Tasks = iGroup.Select(z => new { z.Id, z.Description, z.QueueTime, z.State, z.StartTime, z.Arguments.SpaceId })
                                     };

        var taskQueue = await unscopedTaskQueueQuery.ToListAsync(cancellationToken);

        var response = new GetServerTaskStatisticsBffResponse
        {
            ActiveTasks = TaskStatistics.FromMap(GetTotalCountsInOtherSpaces()),
            ServerStatusSummary = new GetServerTaskStatisticsBffResponse.ServerStatusSummaryResource
            {
                AllowTaskQueue = false,
                HasActiveTasks = taskQueue.Any(z => !z.HasInterruptionsWithForm),
                HasActiveInterruptionsWithTeamResponsibility = interruptionCounts > 0,
                HasActiveInterruptionsWithForms = taskQueue.Any(z => z.HasInterruptionsWithForm),
                ForcedOfflineDrain = false,
                RemainingQueueTime = remainingQueueTime
            }
        };

        return response;
    }

    /// <summary>
    /// Starts from default statistics so states with no rows still report zero; later rows
    /// overwrite earlier ones for the same state.
    /// </summary>
    Dictionary<string, int> GetTotalCountsInOtherSpaces()
    {
        var unscopedStats = ActiveTaskQueries.GetStatisticsForSpacesOtherThan(queryExecutor, definition);
        var unscopedBlockedStats = ActiveTaskQueries.GetUnblockedQueueForSpacesOtherThan(queryExecutor, definition);

        var unscopedCounts = TaskStatistics.CreateDefaultStatistics();
        foreach (var row in unscopedStats.Append(unscopedBlockedStats))
        {
            // Rows without a state cannot key the map and are dropped.
            if (row.State is not null)
                unscopedCounts[row.State] = row.Counter;
        }

        return unscopedCounts;
    }

    async Task<TimeSpan> GetRemainingQueueTime(CancellationToken cancellationToken)
    {
        // MaxValue means no remaining queue time limit is reported.
        return TimeSpan.MaxValue;
    }
}

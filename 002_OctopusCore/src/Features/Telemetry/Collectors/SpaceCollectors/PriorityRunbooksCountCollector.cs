/*
 * Reports how many runbook runs carry each priority value, either in one space or across all
 * spaces, under "priorityrunbooks". The flow matches the deployment priority collector: a license
 * check that short-circuits to zero counts, then a raw SQL query that groups RunbookRun rows by
 * the Priority in their JSON. Groups with no priority are dropped, and the rest map onto a fixed
 * "On"/"Off" shape. Unlike deployments, this shape has no "LifecycleDefault" key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
	public class PriorityRunbooksCountCollector : ISpaceTelemetryCollector
	{
		private readonly IDocumentStore<RunbookRun, string> runbookRunDocumentStore;
		private readonly IPriorityTaskLicenseChecker priorityTaskLicenseChecker;
		/// <summary>
		/// The base query extracts Priority from the JSON column and counts rows. The two derived
		/// queries append an optional space filter before the GROUP BY, in that order.
		/// </summary>
		private static string BasePriorityRunbookRunsQuery => """SELECT JSON_VALUE(JSON, '$.Priority') AS Priority, COUNT(*) as Count FROM [RunbookRun]""";
		private static string PriorityRunbookRunInSpaceQuery => BasePriorityRunbookRunsQuery + " WHERE SpaceId = @spaceId GROUP BY JSON_VALUE(JSON, '$.Priority')";
		private static string PriorityRunbookRunsQuery => BasePriorityRunbookRunsQuery + " GROUP BY JSON_VALUE(JSON, '$.Priority')";

		public PriorityRunbooksCountCollector(IDocumentStore<RunbookRun, string> runbookRunDocumentStore, IPriorityTaskLicenseChecker priorityTaskLicenseChecker)
		{
			this.runbookRunDocumentStore = runbookRunDocumentStore;
			this.priorityTaskLicenseChecker = priorityTaskLicenseChecker;
		}
        public string TelemetryKey => "priorityrunbooks";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
		{
			// Without a license for task priority, the method returns {On: 0, Off: 0} and skips
			// the database entirely.
			if(priorityTaskLicenseChecker.CanUseTaskPriority() is false)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			// Rows map onto PriorityTaskCount through the Priority and Count aliases, and the
			// space id binds to @spaceId.
			var priorityRunbookRunsCountQuery = (await runbookRunDocumentStore.GetQueryExecutorAsync(cancellationToken))
			                                              .DbContext
			                                              .Database
			                                              .SqlQueryRawAsync<PriorityTaskCount>(
				                                              PriorityRunbookRunInSpaceQuery,
				                                              cancellationToken,
				                                              new CommandParameterValues {
					                                              { "spaceId", spaceId }
				                                              });

			// Runbook runs without a Priority group under a null key. Removing them keeps the null
			// key out of ToDictionary, which would throw on it.
			var priorityRunbookRuns = await priorityRunbookRunsCountQuery
			                                .Where(rr => string.IsNullOrEmpty(rr.Priority) is false)
			                                .ToListAsync(cancellationToken);
			if(priorityRunbookRuns.Count == 0)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			// Grouping guarantees one row per priority, so keys don't collide. For example, rows
			// ("On", 4) and ("Off", 1) give {On: 4, Off: 1}.
			var result = priorityRunbookRuns.ToDictionary(rr => rr.Priority, rr => rr.Count);
			return new KeyValuePair<string, object>(TelemetryKey, MapCounts(result));
		}

		public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
		{
			// Follows the same flow as CollectForSpace, but the query spans every space and takes
			// no parameters.
			if(priorityTaskLicenseChecker.CanUseTaskPriority() is false)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			var runbookRunCountsMaterializedQuery = (await runbookRunDocumentStore.GetQueryExecutorAsync(cancellationToken))
			                                                   .DbContext
			                                                   .Database
			                                                   .SqlQueryRawAsync<PriorityTaskCount>(
				                                                   PriorityRunbookRunsQuery,
				                                                   cancellationToken);
			
			var priorityRunbookRuns = runbookRunCountsMaterializedQuery
			                                .Where(rr=> string.IsNullOrEmpty(rr.Priority) is false);
			
			var priorityRunbookRunsList = await priorityRunbookRuns.ToListAsync(cancellationToken);

			if(priorityRunbookRunsList.Count == 0)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			var result = priorityRunbookRunsList.ToDictionary(rr => rr.Priority, rr => rr.Count);
			return new KeyValuePair<string, object>(TelemetryKey, MapCounts(result));
		}

		/// <summary>
		/// The zero shape has exactly the two keys MapCounts produces, so licensed and unlicensed
		/// results look alike.
		/// </summary>
		private Dictionary<string, int> EmptyCount() => new()
		{
			{ "On", 0 },
			{ "Off", 0 },
		};
		
		/// <summary>
		/// Any priority other than On and Off is dropped here, and missing ones default to 0. For
		/// example, {On: 4, LifecycleDefault: 2} becomes {On: 4, Off: 0}.
		/// </summary>
		private Dictionary<string, int> MapCounts(Dictionary<string, int> queryResult) => new()
		{
			{ "On", queryResult.GetValueOrDefault("On") },
			{ "Off", queryResult.GetValueOrDefault("Off") },
		};
    }
}

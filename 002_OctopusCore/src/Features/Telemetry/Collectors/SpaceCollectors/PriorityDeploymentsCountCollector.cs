/*
 * Reports how many deployments carry each priority value, either for one space or across all
 * spaces, under the key "prioritydeployments". Both collect methods first ask the license checker,
 * and if task priority can't be used they return all-zero counts without querying. Otherwise they
 * run a raw SQL query that groups Deployment rows by the Priority read from each row's JSON, drop
 * groups with no priority, and fold the rest into a fixed "On"/"Off"/"LifecycleDefault" shape
 * through MapCounts, so the reported value always has the same three keys.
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
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
	public class PriorityDeploymentsCountCollector : ISpaceTelemetryCollector
	{
		private readonly IDocumentStore<Deployment, DeploymentId> deploymentsDocumentStore;
		private readonly IPriorityTaskLicenseChecker priorityTaskLicenseChecker;
		/// <summary>
		/// JSON_VALUE pulls Priority out of each row's JSON document, and COUNT(*) counts the rows
		/// per value. The derived queries append either a space filter or nothing ahead of the
		/// GROUP BY, because the WHERE clause has to precede the GROUP BY in the concatenated text.
		/// </summary>
		private static string BasePriorityDeploymentsQuery => """SELECT JSON_VALUE(JSON, '$.Priority') AS Priority, COUNT(*) as Count FROM [Deployment]""";
		private static string PriorityDeploymentInSpaceQuery => BasePriorityDeploymentsQuery + " WHERE SpaceId = @spaceId GROUP BY JSON_VALUE(JSON, '$.Priority')";
		private static string PriorityDeploymentsQuery => BasePriorityDeploymentsQuery + " GROUP BY JSON_VALUE(JSON, '$.Priority')";

		public PriorityDeploymentsCountCollector(IDocumentStore<Deployment, DeploymentId> deploymentsDocumentStore, IPriorityTaskLicenseChecker priorityTaskLicenseChecker)
		{
			this.deploymentsDocumentStore = deploymentsDocumentStore;
			this.priorityTaskLicenseChecker = priorityTaskLicenseChecker;
		}
        public string TelemetryKey => "prioritydeployments";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
		{
			// Unlicensed installs still report the three keys, all set to 0, so consumers see one
			// shape whether or not the feature is available.
			if(priorityTaskLicenseChecker.CanUseTaskPriority() is false)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			// The query executor supplies the DbContext that runs the raw SQL. Each result row
			// maps onto PriorityTaskCount through the Priority and Count column aliases, and the
			// space id binds to @spaceId.
			var priorityDeploymentsCountQuery = (await deploymentsDocumentStore.GetQueryExecutorAsync(cancellationToken))
			       .DbContext
			       .Database
			       .SqlQueryRawAsync<PriorityTaskCount>(
				       PriorityDeploymentInSpaceQuery,
				       cancellationToken,
				       new CommandParameterValues {
					       { "spaceId", spaceId }
				       });

			// Deployments whose JSON has no Priority group under a null key, and this filter
			// removes them. Dictionary keys can't be null, so ToDictionary below would otherwise
			// throw.
			var priorityDeployments = await priorityDeploymentsCountQuery
			                                .Where(dc => string.IsNullOrEmpty(dc.Priority) is false)
			                                .ToListAsync(cancellationToken);

			if (priorityDeployments.Count == 0)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			// GROUP BY yields one row per distinct priority, so the keys are unique. For example,
			// rows ("On", 5) and ("Off", 2) become {On: 5, Off: 2}.
			var result = priorityDeployments.ToDictionary(dc => dc.Priority, dc => dc.Count);
			return new KeyValuePair<string, object>(TelemetryKey, MapCounts(result));
		}

		public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
		{
			// Follows the same flow as CollectForSpace, except the query has no space filter and
			// takes no parameters.
			if(priorityTaskLicenseChecker.CanUseTaskPriority() is false)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			var priorityDeploymentsCountQuery = (await deploymentsDocumentStore.GetQueryExecutorAsync(cancellationToken))
			       .DbContext
			       .Database
			       .SqlQueryRawAsync<PriorityTaskCount>(
				       PriorityDeploymentsQuery,
				       cancellationToken);

			var priorityDeployments = priorityDeploymentsCountQuery
			                                .Where(dc=> string.IsNullOrEmpty(dc.Priority) is false);

			var priorityDeploymentsList = await priorityDeployments.ToListAsync(cancellationToken);
			if(priorityDeploymentsList.Count == 0)
				return new KeyValuePair<string, object>(TelemetryKey, EmptyCount());
			var result = priorityDeploymentsList.ToDictionary(dc => dc.Priority, dc => dc.Count);
			return new KeyValuePair<string, object>(TelemetryKey, MapCounts(result));
		}

		/// <summary>
		/// Keeps only the three known priorities and fills in 0 for any that are absent. For
		/// example, {On: 5, Off: 2} becomes {On: 5, Off: 2, LifecycleDefault: 0}, and any other
		/// priority value is dropped.
		/// </summary>
		private Dictionary<string, int> MapCounts(Dictionary<string, int> queryResult) => new()
		{
			{ "On", queryResult.GetValueOrDefault("On") },
			{ "Off", queryResult.GetValueOrDefault("Off") },
			{ "LifecycleDefault", queryResult.GetValueOrDefault("LifecycleDefault") },
		};

		private Dictionary<string, int> EmptyCount() => new()
		{
			{ "On", 0 },
			{ "Off", 0 },
			{ "LifecycleDefault", 0 },
		};
    }

    /// <summary>
    /// Row shape for the grouped raw SQL results, used by both the deployment and the runbook run
    /// priority collectors. Its property names must match the query's Priority and Count aliases.
    /// </summary>
    public class PriorityTaskCount
    {
	    public PriorityTaskCount(string priority, int count)
	    {
		    Priority = priority;
		    Count = count;
	    }

	    public string Priority { get; set; }
	    public int Count { get; set; }
    }
}

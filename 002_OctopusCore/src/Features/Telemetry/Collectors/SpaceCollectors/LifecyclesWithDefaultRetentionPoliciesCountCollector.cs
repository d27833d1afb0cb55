/*
 * Counts lifecycles that keep every retention setting at its default, either within one space or
 * across all spaces, by running one raw SQL query over the JSON column of the Lifecycle table.
 * Both collect methods call GetDefaultRetentionPolicyLifecycleCount and differ only in whether
 * they pass a space id. The result is reported under a single telemetry key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class LifecyclesWithDefaultRetentionPoliciesCountCollector : ISpaceTelemetryCollector
    {
        private readonly IDocumentStore<Lifecycle, string> lifecycleDocumentStore;

        public LifecyclesWithDefaultRetentionPoliciesCountCollector(IDocumentStore<Lifecycle, string> lifecycleDocumentStore)
        {
            this.lifecycleDocumentStore = lifecycleDocumentStore;
        }

        public string TelemetryKey => "lifecycleswithdefaultretentionpolicies";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var key = TelemetryKey;

            var result = await GetDefaultRetentionPolicyLifecycleCount(cancellationToken, spaceId);

            return KeyValuePair.Create(key, (object)result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var key = TelemetryKey;

            var result = await GetDefaultRetentionPolicyLifecycleCount(cancellationToken);

            return KeyValuePair.Create(key, (object)result);
        }

        /// <summary>
        /// Counts in SQL rather than loading documents. A lifecycle qualifies when its own
        /// ReleaseRetentionPolicy.ShouldKeepForever is 'true', its TentacleRetentionPolicy.Type is
        /// 'Default', and no phase has a different value for either setting. A lifecycle with no
        /// Phases array passes the NOT EXISTS test, because OPENJSON returns no rows for it. A
        /// phase that lacks one of these properties does not disqualify the lifecycle either,
        /// because a comparison with NULL is never true.
        /// </summary>
        public async Task<int> GetDefaultRetentionPolicyLifecycleCount(CancellationToken cancellationToken, SpaceId? spaceId = null)
        {
            var query = @"
SELECT COUNT(*)
FROM [Lifecycle]
WHERE NOT EXISTS (
    SELECT 1
    FROM OPENJSON(JSON, '$.Phases') 
    WITH (
        ReleaseRetentionPolicy nvarchar(max) AS JSON,
        TentacleRetentionPolicy nvarchar(max) AS JSON
    ) AS Phase
    WHERE JSON_VALUE(Phase.ReleaseRetentionPolicy, '$.ShouldKeepForever') <> 'true'
       OR JSON_VALUE(Phase.TentacleRetentionPolicy, '$.Type') != 'Default'
)
AND JSON_VALUE(JSON, '$.ReleaseRetentionPolicy.ShouldKeepForever') = 'true'
AND JSON_VALUE(JSON, '$.TentacleRetentionPolicy.Type') = 'Default'
";
            // Without a space id the filter is left off, so the count covers all spaces. Single
            // quotes in the id are doubled so the id stays inside the SQL string literal; for
            // example, a'b is written as 'a''b'.
            if (spaceId != null)
            {
                query += $" AND SpaceId = '{spaceId.ToString().Replace("'", "''")}'";
            }

            // Gets a query executor from the lifecycle store and runs the query text directly on
            // its database, returning the COUNT(*) as an int.
            var queryResult = await (await lifecycleDocumentStore.GetQueryExecutorAsync(cancellationToken)).DbContext.Database.ExecuteScalarAsync<int>(query, cancellationToken);

            return queryResult;
        }
    }
}

/*
 * Reports the total number of lifecycle phases and the number of priority phases, as a dictionary
 * keyed by lifecyclephases and lifecyclephases.priority. It runs raw SQL on the lifecycle table
 * through the store's query executor. OPENJSON expands each lifecycle's Phases array into rows, so
 * COUNT(*) counts phases rather than lifecycles.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class LifecyclePhasesCountCollector(IDocumentStore<Lifecycle, string> lifecycleDocumentStore) : ISpaceTelemetryCollectionCollector
{
    public string TelemetryKey => "lifecyclephases";
    public string TelemetryKeyPriority => TelemetryKey + ".priority";

    public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
            
        var results = new Dictionary<string, object>();
        // TotalPhaseQuery has no WHERE clause, so the space filter starts one here.
        // PriorityPhaseQuery already contains a WHERE, so its space filter on the next line is
        // joined with AND.
        results.Add(TelemetryKey ?? "", await GetLifecyclePhaseCount(cancellationToken, $"{TotalPhaseQuery} WHERE SpaceId = '{EscapeSqlLiteral(spaceId)}'", spaceId: spaceId));
        results.Add(TelemetryKeyPriority ?? "", await GetLifecyclePhaseCount(cancellationToken, $"{PriorityPhaseQuery} AND SpaceId = '{EscapeSqlLiteral(spaceId)}'", spaceId: spaceId));
        return results;
    }

    public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
            
        var results = new Dictionary<string, object>();
        results.Add(TelemetryKey ?? "", await GetLifecyclePhaseCount(cancellationToken, TotalPhaseQuery));
        results.Add(TelemetryKeyPriority ?? "", await GetLifecyclePhaseCount(cancellationToken, PriorityPhaseQuery));
        return results;
    }

    public async Task<int> GetLifecyclePhaseCount(CancellationToken cancellationToken, string query, SpaceId? spaceId = null)
    {
        var store = await lifecycleDocumentStore.GetQueryExecutorAsync(cancellationToken);
            
        // ExecuteScalarAsync returns the single COUNT(*) value produced by the query.
        return await store.DbContext.Database.ExecuteScalarAsync<int>(query, cancellationToken);
    }

    /// <summary>
    /// Doubling each single quote keeps the space id inside the SQL string literal. A null id
    /// yields an empty string.
    /// </summary>
    static string EscapeSqlLiteral(SpaceId? spaceId) => spaceId?.ToString()?.Replace("'", "''") ?? "";

    static string TotalPhaseQuery => "SELECT COUNT(*) FROM [Lifecycle] CROSS APPLY OPENJSON([JSON], '$.Phases')";

    /// <summary>
    /// The WITH clause reads each phase's IsPriorityPhase as text so it can be compared with
    /// 'true'. For example, lifecycles with 3 and 2 phases, one of them a priority phase, give 5
    /// and 1.
    /// </summary>
    static string PriorityPhaseQuery => TotalPhaseQuery + " WITH (IsPriorityPhase VARCHAR(200) '$.IsPriorityPhase') WHERE IsPriorityPhase = 'true'";
}

/*
 * Two space collectors report on tentacle workers, meaning workers whose deployment target type is
 * polling, listening or Kubernetes tentacle. One counts those workers; the other groups them by
 * the version stored in their health JSON. Each collector scopes the worker store to one space or
 * to all space partitions, then runs a shared private query. The version counts come from raw SQL,
 * are read into TentacleWorkerVersionCount rows, serialized to JSON and URL-encoded; an empty
 * result yields an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Kubernetes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class TentacleWorkersCountCollector(IDocumentStore<Worker, string> workerDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "tentacleworkers";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var key = TelemetryKey;
        var count = await GetTentacleWorkersCount(workerDocumentStore.ForSpace(spaceId), cancellationToken);
        return new(key, count);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var key = TelemetryKey;
        var count = await GetTentacleWorkersCount(workerDocumentStore.ForAllSpacePartitions(), cancellationToken);
        return new(key, count);
    }

    private static async Task<int> GetTentacleWorkersCount(IDocumentStore<Worker, string> scopedStore, CancellationToken cancellationToken)
    {
        // These three ids form the filter set; a worker of any other deployment target type is not
        // counted.
        var targetTypeIds = new[] { PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id, ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id, KubernetesConstants.KubernetesTentacleDeploymentTargetType.Id };
        // The reason string says Entity Framework can't query the JSON column, so the store is
        // switched to its full table cache before the filter and the count run.
        return await scopedStore
            .WithFullTableCache("Our custom JSON converter prevents Entity Framework from querying the JSON column (https://docs.example/docs/domain-model/persistence/EntityFramework#we-use-a-custom-converter-and-comparer-for-json-columns)")
            .Query().Where(worker => targetTypeIds.Contains(worker.DeploymentTargetType))
            .CountAsync(cancellationToken);
    }
}

/// <summary>
/// Holds one row of the raw SQL result; the column aliases Version and Count match these property
/// names.
/// </summary>
public class TentacleWorkerVersionCount
{
    public TentacleWorkerVersionCount()
    {
    }

    public TentacleWorkerVersionCount(string version, int count)
    {
        Version = version;
        Count = count;
    }

    public string Version { get; set; }
    public int Count { get; set; }
}

public class TentacleWorkerVersionCountCollector(IDocumentStore<Worker, string> workerDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "tentacleworkerversion";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var filteredStore = workerDocumentStore.ForSpace(spaceId);
        var results = await GetTentacleWorkerVersionCount(filteredStore, cancellationToken, spaceId);
        // For example, two workers on one version and one on another give two rows, serialized as
        // a JSON array and then URL-encoded. With no rows the value is an empty string, not an
        // encoded empty array.
        if (results.Any()) return new(TelemetryKey, UrlEncoder.Encode(Newtonsoft.Json.JsonConvert.SerializeObject(results)));
        return new(TelemetryKey, string.Empty);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var filteredStore = workerDocumentStore.ForAllSpacePartitions();
        var results = await GetTentacleWorkerVersionCount(filteredStore, cancellationToken);
        if (results.Any()) return new(TelemetryKey, UrlEncoder.Encode(Newtonsoft.Json.JsonConvert.SerializeObject(results)));
        return new(TelemetryKey, string.Empty);
    }

    private async Task<List<TentacleWorkerVersionCount>> GetTentacleWorkerVersionCount(IDocumentStore<Worker, string> filteredDocumentStore, CancellationToken cancellationToken, SpaceId? spaceId = null)
    {
        var targetTypeIds = new[] { PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id, ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id, KubernetesConstants.KubernetesTentacleDeploymentTargetType.Id };

        var queryExecutor = await filteredDocumentStore.GetQueryExecutorAsync(cancellationToken);
        var database = queryExecutor.DbContext.Database;
        // The inner query reads $.Health.Version from each matching worker's JSON and keeps only
        // workers whose $.Health yields at least one OPENJSON entry. Workers that have health data
        // but no Version value group together under a null version.
        return await database.SqlQueryRawAsync<TentacleWorkerVersionCount>(
                @"SELECT wv.version as Version, COUNT(*) as Count
                FROM (SELECT JSON_VALUE([JSON], '$.Health.Version') as version
                        FROM dbo.Worker
                        WHERE DeploymentTargetType IN @deploymentTargetTypes
                          AND (@spaceId IS NULL OR SpaceId = @spaceId)
                          AND EXISTS (SELECT * FROM OPENJSON([JSON], '$.Health'))
                        ) as wv
                GROUP BY version",
                cancellationToken,
                new CommandParameterValues { { "deploymentTargetTypes", targetTypeIds }, { "spaceId", spaceId } })
            .ToListAsync(cancellationToken: cancellationToken);
    }
}

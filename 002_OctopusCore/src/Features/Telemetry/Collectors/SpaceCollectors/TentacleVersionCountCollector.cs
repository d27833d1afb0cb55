/*
 * Counts polling and listening tentacle deployment targets per tentacle version, using the health
 * JSON in dbo.Machine, and reports them under one key. Each public method passes a space-filtered
 * store to one private method, which runs parameterized raw SQL through that store's query
 * executor. The per-space call also passes the space id, so the SQL itself filters by space.
 * Non-empty results become URL-encoded JSON, and an empty result becomes an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

/// <summary>
/// Row type that the raw SQL is read into and that is serialized for telemetry; Version and Count
/// match the query's column aliases.
/// </summary>
public class TentacleVersionCount
{
    public TentacleVersionCount() { }
    public TentacleVersionCount(string version, int count)
    {
        Version = version;
        Count = count;
    }

    public string Version { get; set; }
    public int Count { get; set; }
}

public class TentacleVersionCountCollector : ISpaceTelemetryCollector
{
    readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

    public TentacleVersionCountCollector(IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
    }

    public string TelemetryKey => "tentacleversion";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var tentacleVersionCounts = await GetTentacleVersionCount(deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken, spaceId);
        return tentacleVersionCounts.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleVersionCounts)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        // No space id is passed here, so @spaceId is bound to null and the SQL counts across every
        // space.
        var tentacleVersionCounts = await GetTentacleVersionCount(deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken);
        return tentacleVersionCounts.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleVersionCounts)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    /// <summary>
    /// Executes raw SQL for counting deployment targets by tentacle version.
    /// </summary>
    async Task<List<TentacleVersionCount>> GetTentacleVersionCount(IDocumentStore<DeploymentTarget, string> filteredDocumentStore, CancellationToken cancellationToken, SpaceId? spaceId = null)
    {
        // Only the polling and listening types are counted here; unlike the certificate algorithm
        // collectors, the Kubernetes agent tentacle type is not in this list.
        var pollingDeploymentTarget = PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id;
        var listeningDeploymentTarget = ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id;

        // Rows that have Health JSON but no Version field produce a null version and are grouped
        // together as one entry. For example, two targets on one version and one with no Version
        // give two rows: that version with Count 2, and null with Count 1.
        var sql = $@"SELECT mv.version as Version, COUNT(*) as Count
FROM (SELECT JSON_VALUE([JSON], '$.Health.Version') as version
        FROM dbo.Machine
        WHERE DeploymentTargetType IN @deploymentTargetTypes
          AND (@spaceId IS NULL OR SpaceId = @spaceId)
          AND EXISTS (SELECT * FROM OPENJSON([JSON], '$.Health'))
        ) as mv
GROUP BY version";

        // Raw SQL is not scoped by the filtered store, so the space is filtered in the SQL; with no
        // space it counts across all spaces.
        var result = await (await filteredDocumentStore.GetQueryExecutorAsync(cancellationToken)).DbContext.Database
            .SqlQueryRawAsync<TentacleVersionCount>(sql, cancellationToken, new CommandParameterValues
            {
                { "deploymentTargetTypes", new[] { pollingDeploymentTarget, listeningDeploymentTarget } },
                { "spaceId", spaceId }
            })
            .ToListAsync(cancellationToken);

        return result;
    }
}

/*
 * Groups tentacle workers by the certificate signature algorithm in their stored health JSON, and
 * reports the counts under one telemetry key. Both public methods call one private method with a
 * space-filtered worker store. The per-space call also passes the space id, which the raw SQL
 * against dbo.Worker uses to filter; the all-spaces call leaves it null. A non-empty list is
 * JSON-serialized and then URL-encoded, and an empty one becomes an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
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

/// <summary>
/// Separate row type for worker results, with the same shape as the deployment target one; its
/// property names match the SQL column aliases.
/// </summary>
public class TentacleWorkerCertificateSignatureAlgorithmCount
{
    public TentacleWorkerCertificateSignatureAlgorithmCount() { }
    public TentacleWorkerCertificateSignatureAlgorithmCount(string certificateSignatureAlgorithm, int count)
    {
        CertificateSignatureAlgorithm = certificateSignatureAlgorithm;
        Count = count;
    }

    public string CertificateSignatureAlgorithm { get; set; }
    public int Count { get; set; }
}

public class TentacleWorkerCertificateSignatureAlgorithmCountCollector : ISpaceTelemetryCollector
{
    readonly IDocumentStore<Worker, string> workerDocumentStore;

    public TentacleWorkerCertificateSignatureAlgorithmCountCollector(IDocumentStore<Worker, string> workerDocumentStore)
    {
        this.workerDocumentStore = workerDocumentStore;
    }

    public string TelemetryKey => "tentacleworkercertsigalg";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var tentacleWorkerCertificateSignatureAlgorithmCount = await GetTentacleWorkerCertificateSignatureAlgorithmCount(
            workerDocumentStore.ForSpace(spaceId), cancellationToken, spaceId);

        return tentacleWorkerCertificateSignatureAlgorithmCount.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleWorkerCertificateSignatureAlgorithmCount)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        // Leaving out the space id keeps @spaceId null, so the SQL's space condition passes for
        // every row.
        var tentacleWorkerCertificateSignatureAlgorithmCount = await GetTentacleWorkerCertificateSignatureAlgorithmCount(
            workerDocumentStore.ForAllSpacePartitions(), cancellationToken);

        return tentacleWorkerCertificateSignatureAlgorithmCount.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleWorkerCertificateSignatureAlgorithmCount)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    /// <summary>
    /// Executes raw SQL for counting workers by tentacle certificate signature algorithm.
    /// </summary>
    async Task<List<TentacleWorkerCertificateSignatureAlgorithmCount>> GetTentacleWorkerCertificateSignatureAlgorithmCount(
        IDocumentStore<Worker, string> filteredDocumentStore, CancellationToken cancellationToken, SpaceId? spaceId = null)
    {
        // The same three tentacle type ids used by the deployment target collector are bound to
        // @deploymentTargetTypes and matched against the DeploymentTargetType column of
        // dbo.Worker.
        var pollingDeploymentTarget = PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id;
        var listeningDeploymentTarget = ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id;
        var kubernetesAgentDeploymentTarget = KubernetesConstants.KubernetesTentacleDeploymentTargetType.Id;

        // Unlike the deployment target query, the outer WHERE drops workers whose Health has no
        // algorithm, so no null group is reported. For example, three workers on one algorithm and
        // two without the field yield a single row with Count 3.
        var sql = $@"SELECT wa.certificateSignatureAlgorithm as CertificateSignatureAlgorithm, COUNT(*) as Count
FROM (SELECT JSON_VALUE([JSON], '$.Health.CertificateSignatureAlgorithm') as certificateSignatureAlgorithm
        FROM dbo.Worker
        WHERE DeploymentTargetType IN @deploymentTargetTypes
          AND (@spaceId IS NULL OR SpaceId = @spaceId)
          AND EXISTS (SELECT * FROM OPENJSON([JSON], '$.Health'))
        ) as wa
WHERE certificateSignatureAlgorithm IS NOT NULL
GROUP BY certificateSignatureAlgorithm";

        // The raw SQL does not go through the store's own space filter, so scoping relies on the
        // @spaceId parameter; the store only supplies the query executor and its database context.
        var result = await (await filteredDocumentStore.GetQueryExecutorAsync(cancellationToken)).DbContext.Database
            .SqlQueryRawAsync<TentacleWorkerCertificateSignatureAlgorithmCount>(sql, cancellationToken, new CommandParameterValues
            {
                { "deploymentTargetTypes", new[] { pollingDeploymentTarget, listeningDeploymentTarget, kubernetesAgentDeploymentTarget } },
                { "spaceId", spaceId }
            })
            .ToListAsync(cancellationToken);

        return result;
    }
}

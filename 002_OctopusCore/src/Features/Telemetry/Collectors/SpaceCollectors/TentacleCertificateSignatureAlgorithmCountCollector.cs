/*
 * Groups tentacle-type deployment targets by the certificate signature algorithm recorded in their
 * stored health JSON, and reports the counts under one telemetry key. Both public methods call a
 * private method that runs raw SQL against dbo.Machine through the store's query executor, passing
 * the space id, or null for all spaces. A non-empty result list is serialized to JSON and then
 * URL-encoded; an empty list yields an empty string instead.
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
using Octopus.Kubernetes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

/// <summary>
/// Row shape that the raw SQL results are read into and that is later serialized; the property
/// names match the query's column aliases CertificateSignatureAlgorithm and Count.
/// </summary>
public class TentacleCertificateSignatureAlgorithmCount
{
    public TentacleCertificateSignatureAlgorithmCount() { }
    public TentacleCertificateSignatureAlgorithmCount(string certificateSignatureAlgorithm, int count)
    {
        CertificateSignatureAlgorithm = certificateSignatureAlgorithm;
        Count = count;
    }

    public string CertificateSignatureAlgorithm { get; set; }
    public int Count { get; set; }
}

public class TentacleCertificateSignatureAlgorithmCountCollector : ISpaceTelemetryCollector
{
    readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

    public TentacleCertificateSignatureAlgorithmCountCollector(IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
    }

    public string TelemetryKey => "tentaclecertsigalg";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var tentacleCertificateSignatureAlgorithmCount = await GetTentacleCertificateSignatureAlgorithmCount(
            deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken, spaceId);

        // An empty list maps to an empty string rather than a serialized empty array, so consumers
        // see a blank value when no tentacle target has health data.
        return tentacleCertificateSignatureAlgorithmCount.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleCertificateSignatureAlgorithmCount)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var tentacleCertificateSignatureAlgorithmCount = await GetTentacleCertificateSignatureAlgorithmCount(
            deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken);

        return tentacleCertificateSignatureAlgorithmCount.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleCertificateSignatureAlgorithmCount)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    /// <summary>
    /// Executes raw SQL for counting deployment targets by tentacle certificate signature algorithm.
    /// </summary>
    async Task<List<TentacleCertificateSignatureAlgorithmCount>> GetTentacleCertificateSignatureAlgorithmCount(
        IDocumentStore<DeploymentTarget, string> filteredDocumentStore, CancellationToken cancellationToken, SpaceId? spaceId = null)
    {
        // Three target types are included: polling, listening and the Kubernetes agent's tentacle
        // type. Their ids are bound as the list parameter @deploymentTargetTypes.
        var pollingDeploymentTarget = PollingTentacleEndpoint.PollingTentacleDeploymentTargetType.Id;
        var listeningDeploymentTarget = ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType.Id;
        var kubernetesAgentDeploymentTarget = KubernetesConstants.KubernetesTentacleDeploymentTargetType.Id;

        // The inner query reads the algorithm from each matching row's JSON and keeps only rows
        // whose Health yields at least one row from OPENJSON. The outer query groups by that
        // value, so targets whose Health lacks the field fall into one group with a null
        // algorithm. The @spaceId IS NULL test lets one statement serve both the per-space and the
        // all-spaces calls.
        var sql = $@"SELECT ta.certificateSignatureAlgorithm as CertificateSignatureAlgorithm, COUNT(*) as Count
FROM (SELECT JSON_VALUE([JSON], '$.Health.CertificateSignatureAlgorithm') as certificateSignatureAlgorithm
        FROM dbo.Machine
        WHERE DeploymentTargetType IN @deploymentTargetTypes
          AND (@spaceId IS NULL OR SpaceId = @spaceId)
          AND EXISTS (SELECT * FROM OPENJSON([JSON], '$.Health'))
        ) as ta
GROUP BY certificateSignatureAlgorithm";

        // Raw SQL is not scoped by the filtered store, so the space is filtered in the SQL; with no
        // space it counts across all spaces.
        var result = await (await filteredDocumentStore.GetQueryExecutorAsync(cancellationToken)).DbContext.Database
            .SqlQueryRawAsync<TentacleCertificateSignatureAlgorithmCount>(sql, cancellationToken, new CommandParameterValues
            {
                { "deploymentTargetTypes", new[] { pollingDeploymentTarget, listeningDeploymentTarget, kubernetesAgentDeploymentTarget } },
                { "spaceId", spaceId }
            })
            .ToListAsync(cancellationToken);

        return result;
    }
}

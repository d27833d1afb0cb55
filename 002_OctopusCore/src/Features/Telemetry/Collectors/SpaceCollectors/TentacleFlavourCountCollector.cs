/*
 * Groups deployment targets that have health data and a tentacle endpoint by the .NET framework
 * description in their health, and reports those counts under one key. The filtering and grouping
 * run in memory after every target with health is loaded from the space-filtered store, so the
 * scope comes entirely from ForSpace or ForAllSpacePartitions. The result is JSON-serialized and
 * URL-encoded, or an empty string when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

/// <summary>
/// One group in the reported list: NetFlavour is the framework description as text, and Count is
/// how many tentacle targets reported it.
/// </summary>
public record TentacleFlavourCount(string NetFlavour, int Count);

public class TentacleFlavourCountCollector : ISpaceTelemetryCollector
{
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

    public TentacleFlavourCountCollector(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
    }

    public string TelemetryKey => "tentacleflavour";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var tentacleFlavourCounts = await GetTentacleFlavourCount(deploymentTargetDocumentStore.ForSpace(spaceId), cancellationToken);
        return tentacleFlavourCounts.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleFlavourCounts)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var tentacleFlavourCounts = await GetTentacleFlavourCount(deploymentTargetDocumentStore.ForAllSpacePartitions(), cancellationToken);
        return tentacleFlavourCounts.Any()
            ? new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(JsonConvert.SerializeObject(tentacleFlavourCounts)))
            : new KeyValuePair<string, object>(TelemetryKey, string.Empty);
    }

    async Task<List<TentacleFlavourCount>> GetTentacleFlavourCount(IReadOnlyDocumentStore<DeploymentTarget, string> filteredDocumentStore, CancellationToken cancellationToken)
    {
        var allTargetsWithHealth = await filteredDocumentStore.Query()
            .WhereHealthNotNull()
            .ToListAsync(cancellationToken);

        // The endpoint type check runs on loaded objects, not in the database query, so
        // non-tentacle targets with health are still fetched before being discarded here.
        var targetsWithTentacleEndpoints = allTargetsWithHealth.Where(x => x.Endpoint is ITentacleEndpoint);

        var tentacleFlavourCounts = targetsWithTentacleEndpoints.GroupBy(x => x.Health.DotNetFrameworkDescription)
            .Select(x => new TentacleFlavourCount(x.Key.ToString(), x.Count())).ToList();

        return tentacleFlavourCounts;
    }
}

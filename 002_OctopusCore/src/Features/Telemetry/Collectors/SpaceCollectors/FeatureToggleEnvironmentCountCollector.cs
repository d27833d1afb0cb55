/*
 * Counts feature toggle environment entries, flattened out of every toggle in one space or across
 * all space partitions. Both public entry points scope the store and pass it to one counting
 * routine. That routine runs eight separate count queries over the same flattened query, each with
 * its own filter. It returns the results in a dictionary whose keys all share one prefix.
 */
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class FeatureToggleEnvironmentCountCollector : ISpaceTelemetryCollectionCollector
{
    readonly IDocumentStore<FeatureToggle, FeatureToggleId> featureToggleStore;

    public FeatureToggleEnvironmentCountCollector(IDocumentStore<FeatureToggle, FeatureToggleId> featureToggleStore)
        => this.featureToggleStore = featureToggleStore;

    /// <summary>
    /// Every key below appends a suffix to this prefix, so changing it renames all eight reported
    /// keys at once.
    /// </summary>
    public string keyBase => "featuretoggleenvironments";

    // Telemetry keys
    public string TelemetryKey => keyBase + ".total";
    public string TelemetryEnabledKey => keyBase + ".enabled";
    public string TelemetryDisabledKey => keyBase + ".disabled";
    public string TelemetryIncludedTenantsKey => keyBase + ".includedtenants";
    public string TelemetryExcludedTenantsKey => keyBase + ".excludedtenants";
    public string TelemetryPercentTenantsKey => keyBase + ".percenttenants";
    public string TelemetrySegmentsKey => keyBase + ".segments";
    public string TelemetryMinimumVersionsKey => keyBase + ".minimumversions";

    public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken) =>
        await CountFeatureToggleEnvironments(featureToggleStore.ForSpace(spaceId), cancellationToken);

    public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken) =>
        await CountFeatureToggleEnvironments(featureToggleStore.ForAllSpacePartitions(), cancellationToken);

    async Task<Dictionary<string, object>> CountFeatureToggleEnvironments(
        IDocumentStore<FeatureToggle, FeatureToggleId> documentStore,
        CancellationToken cancellationToken)
    {
        // SelectMany makes every count per environment, not per toggle: a toggle with three
        // environments adds three to the total. Nothing runs here; each CountAsync below executes
        // the query again with its own filter.
        var featureToggleEnvironmentsQuery = documentStore.Query().SelectMany(ft => ft.Environments);

        var totalCount = await featureToggleEnvironmentsQuery.CountAsync(cancellationToken);
        var enabledCount = await featureToggleEnvironmentsQuery
            .Where(e => e.IsEnabled)
            .CountAsync(cancellationToken);
        // Enabled and disabled split every entry on one boolean, so they sum to the total as long
        // as the data does not change between these separately awaited queries.
        var disabledCount = await featureToggleEnvironmentsQuery
            .Where(e => !e.IsEnabled)
            .CountAsync(cancellationToken);
        var includedTenantsCount = await featureToggleEnvironmentsQuery
            .Where(e => e.Tenants.Count > 0)
            .CountAsync(cancellationToken);
        var excludedTenantsCount = await featureToggleEnvironmentsQuery
            .Where(e => e.ExcludedTenants.Count > 0)
            .CountAsync(cancellationToken);
        // Only partial rollouts are counted: a percentage of 50 counts, while 0 and 100 do not.
        var percentTenantsCount = await featureToggleEnvironmentsQuery
            .Where(e => e.RolloutPercentage > 0 && e.RolloutPercentage < 100)
            .CountAsync(cancellationToken);
        var segmentsCount = await featureToggleEnvironmentsQuery
            .Where(e => e.Segments.Count > 0)
            .CountAsync(cancellationToken);
        // A null and an empty minimum version are both treated as having no minimum version.
        var minimumVersionsCount = await featureToggleEnvironmentsQuery
            .Where(e => !string.IsNullOrEmpty(e.MinimumVersion))
            .CountAsync(cancellationToken);

        // The counts are stored as boxed ints, because the collector contract returns object
        // values.
        return new Dictionary<string, object>
        {
            { TelemetryKey, totalCount },
            { TelemetryEnabledKey, enabledCount },
            { TelemetryDisabledKey, disabledCount },
            { TelemetryIncludedTenantsKey, includedTenantsCount },
            { TelemetryExcludedTenantsKey, excludedTenantsCount },
            { TelemetryPercentTenantsKey, percentTenantsCount },
            { TelemetrySegmentsKey, segmentsCount },
            { TelemetryMinimumVersionsKey, minimumVersionsCount }
        };
    }
}

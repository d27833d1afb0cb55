/*
 * Counts feature toggles in one space or across all spaces, and how many are at least 6, 12 or 24
 * whole months old. Age is measured against the clock's current UTC time. Both entry points scope
 * the store and call the static counting routine. That routine loads only creation dates and
 * buckets each one using the month-difference helper.
 */
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class FeatureTogglesCollector : ISpaceTelemetryCollectionCollector
{
    readonly IDocumentStore<FeatureToggle, FeatureToggleId> featureToggleStore;
    readonly IClock clock;

    public FeatureTogglesCollector(IDocumentStore<FeatureToggle, FeatureToggleId> featureToggleStore,
        IClock clock)
    {
        this.featureToggleStore = featureToggleStore;
        this.clock = clock;
    }

    const string BaseTelemetryKey = "featuretoggles";
    const string TotalTelemetryKey  = BaseTelemetryKey + ".total";
    const string BaseAgeTelemetryKey = BaseTelemetryKey + ".age";
    const string SixMonthsAgeTelemetryKey = BaseAgeTelemetryKey + ".6months";
    const string TwelveMonthsAgeTelemetryKey = BaseAgeTelemetryKey + ".12months";
    const string TwentyFourMonthsAgeTelemetryKey = BaseAgeTelemetryKey + ".24months";
    public string TelemetryKey => BaseTelemetryKey;

    public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId,
        CancellationToken cancellationToken) =>
        await GetFeatureToggleCounts(featureToggleStore.ForSpace(spaceId), clock, cancellationToken);

    public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken) =>
        await GetFeatureToggleCounts(featureToggleStore.ForAllSpacePartitions(), clock, cancellationToken);

    internal static async Task<Dictionary<string, object>> GetFeatureToggleCounts(
        IDocumentStore<FeatureToggle, FeatureToggleId> documentStore,
        IClock clock,
        CancellationToken cancellationToken)
    {
        // The current time is read once, so every toggle is aged against the same instant.
        var now = clock.GetUtcTime();
        var totalCount = 0;
        var sixMonthCount = 0;
        var twelveMonthCount = 0;
        var twentyFourMonthCount = 0;
        // Only the Created column is projected, and every date is loaded into memory before
        // counting.
        var createdDates = await documentStore.Query()
            .Select(t => t.Created)
            .ToListAsync(cancellationToken);
        foreach (var created in createdDates)
        {
            var differenceInMonths = DifferenceInMonths(created, now);
            totalCount++;
            // These are separate ifs, not else-ifs, so the buckets nest: a toggle 30 months old
            // increments all three. A creation date after now gives a zero or negative difference,
            // so that toggle counts only toward the total.
            if (differenceInMonths >= 6)
                sixMonthCount++;
            if (differenceInMonths >= 12)
                twelveMonthCount++;
            if (differenceInMonths >= 24)
                twentyFourMonthCount++;
        }

        return new Dictionary<string, object>
        {
            {TotalTelemetryKey, totalCount},
            {SixMonthsAgeTelemetryKey, sixMonthCount},
            {TwelveMonthsAgeTelemetryKey, twelveMonthCount},
            {TwentyFourMonthsAgeTelemetryKey, twentyFourMonthCount}
        };
    }

    /// <summary>
    /// Measures whole calendar months between the two UTC date-times using a months-only period, so
    /// time of day matters. For example, 15 Jan 10:00 to 15 Jul 09:59 gives 5, while 15 Jul 10:00
    /// gives 6.
    /// </summary>
    internal static int DifferenceInMonths(DateTimeOffset created, DateTimeOffset now)
    {
        // UtcDateTime normalises both offsets to UTC before conversion, so two values with
        // different offsets are compared on one timeline.
        var nodaTimeInstantCreated = NodaTime.LocalDateTime.FromDateTime(created.UtcDateTime);
        var nodaTimeInstantNow = NodaTime.LocalDateTime.FromDateTime(now.UtcDateTime);

        var difference = NodaTime.Period.Between(nodaTimeInstantCreated, nodaTimeInstantNow,
            NodaTime.PeriodUnits.Months);
        var differenceInMonths = difference.Months;
        return differenceInMonths;
    }
}

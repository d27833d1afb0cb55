/*
 * Counts the audit events that occurred in the last 24 hours, as one system telemetry entry.
 * Collect only pairs the key with the number that GetDailyAuditEventsCount computes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class DailyAuditEventsCountCollector : ISystemTelemetryCollector
{
    private readonly IReadOnlyDocumentStore<Event, string> eventDocumentStore;
    private readonly IClock clock;

    public DailyAuditEventsCountCollector(IReadOnlyDocumentStore<Event, string> eventDocumentStore, IClock clock)
    {
        this.eventDocumentStore = eventDocumentStore;
        this.clock = clock;
    }
        
    public string TelemetryKey => "dailyauditevents";

    public async Task<KeyValuePair<string, dynamic?>> Collect(CancellationToken cancellationToken)
    {
        var key = TelemetryKey;
        var value = await GetDailyAuditEventsCount(cancellationToken);
        return new KeyValuePair<string, dynamic?>(key, value);
    }

    private async Task<int> GetDailyAuditEventsCount(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The clock is read once, so both bounds share the same instant. With now at 12:00 UTC,
        // the window runs from 12:00 the previous day, inclusive, to just before 12:00 today.
        var now = clock.GetUtcTime();
        // The query goes through the store's system context rather than a user's, and the result
        // is the number of events inside the half-open window.
        return eventDocumentStore.ForSystemContext().Query()
            .Where(e => e.Occurred >= now.Subtract(TimeSpan.FromHours(24))) // >= now-24hrs
            .Where(e => e.Occurred < now) // avoid a telemetry being counted in two different counts
            .Count();
    }
}

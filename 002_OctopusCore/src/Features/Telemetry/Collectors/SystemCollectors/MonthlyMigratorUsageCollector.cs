/*
 * Reports how many import, full-export and partial-export events occurred in the last 30 days,
 * grouped in a small object with one property per count. Events are read through a system-context
 * view of the event store and filtered by category. Exports are then split by how their message
 * text begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Events;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class MonthlyMigratorUsageCollector : ISystemTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<Event, string> eventDocumentStore;
        private readonly IClock clock;

        public MonthlyMigratorUsageCollector(IReadOnlyDocumentStore<Event, string> eventDocumentStore, IClock clock)
        {
            this.eventDocumentStore = eventDocumentStore;
            this.clock = clock;
        }

        public string TelemetryKey => "monthlymigratorusage";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var systemContextEventDocumentStore =
                eventDocumentStore.ForSystemContext();
            var now = clock.GetUtcTime();
            // Because the comparisons below use >=, an event exactly 30 days old is still counted.
            var earliestDate = now.Subtract(TimeSpan.FromDays(30));

            // Each count calls ByCategory separately, and both export counts read the Exported
            // category. The prefixes do not overlap: a message starting Exported entire copy does
            // not start with Exported copy. A full export therefore counts only in export, and an
            // export message with neither prefix counts nowhere.
            var migratorUsageValues = new MigratorUsageDetails
            {
                import = systemContextEventDocumentStore.ByCategory(EventCategory.Imported)
                    .Count(e => e.Occurred >= earliestDate),
                export = systemContextEventDocumentStore.ByCategory(EventCategory.Exported)
                    .Where(e => e.Message.StartsWith("Exported entire copy")).Count(e => e.Occurred >= earliestDate),
                exportpartial = systemContextEventDocumentStore.ByCategory(EventCategory.Exported)
                    .Where(e => e.Message.StartsWith("Exported copy")).Count(e => e.Occurred >= earliestDate)
            };

            return new KeyValuePair<string, object>(TelemetryKey, migratorUsageValues);
        }
        /// <summary>
        /// Plain holder for the three counts. Any count not set stays 0, so a category with no
        /// events in the window reports 0.
        /// </summary>
        public class MigratorUsageDetails
        {
            public int import { get; set; }
            public int export { get; set; }
            public int exportpartial { get; set; }
        }
    }

}

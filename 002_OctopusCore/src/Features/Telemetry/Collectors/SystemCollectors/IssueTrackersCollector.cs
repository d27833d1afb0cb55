/*
 * Reports which issue trackers are in use by sending the comment parser value of each enabled
 * tracker as an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Extensions.WorkItems;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class IssueTrackersCollector : ISystemTelemetryCollector
    {
        private readonly Lazy<IEnumerable<IIssueTracker>> issueTrackers;

        public IssueTrackersCollector(Lazy<IEnumerable<IIssueTracker>> issueTrackers)
        {
            this.issueTrackers = issueTrackers;
        }

        public string TelemetryKey => "issuetrackers";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // ToArray materializes the result, so the reported value is a fixed snapshot rather
            // than a lazy query. Disabled trackers are dropped, and with none enabled the value is
            // an empty array.
            var commentParsers = issueTrackers.Value.Where(t => t.IsEnabled).Select(t => t.CommentParser).ToArray();

            return new KeyValuePair<string, object>(TelemetryKey, commentParsers);
        }
    }
}

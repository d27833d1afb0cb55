/*
 * Reports how often each client user agent has raised events across all space partitions, as a
 * URL-encoded JSON string. Events are dropped if they have no user agent, use the system
 * automation agent, or have an agent starting with the excluded JavaScript client prefix. The rest
 * are grouped by exact agent string into count and latest-occurrence records. These are serialized
 * to JSON and then URL-encoded into one telemetry value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Features.Events;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class UserAgentsCollector : ISystemTelemetryCollector
    {
        readonly IReadOnlyDocumentStore<Event, string> eventDocumentStore;

        public UserAgentsCollector(IReadOnlyDocumentStore<Event, string> eventDocumentStore)
        {
            this.eventDocumentStore = eventDocumentStore;
        }

        public string TelemetryKey => "useragentdetails";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            var data = new KeyValuePair<string, object>(
                TelemetryKey,
                UrlEncoder.Encode(JsonConvert.SerializeObject(await GetEventUserAgentMetrics(cancellationToken)))
            );
            return data;
        }

        private async Task<IList<UserAgentDetails>> GetEventUserAgentMetrics(CancellationToken cancellationToken)
        {
            // Agents are grouped by their exact string, so agents that differ in any character
            // form separate entries. For example, two versions of the same tool produce two
            // records.
            return await eventDocumentStore
                .ForAllSpacePartitions()
                .Query()
                .Where(e => e.UserAgent != null &&
                            e.UserAgent != SystemAutomationContext.UserAgent &&
                            !e.UserAgent.StartsWith("OctopusClient-js"))
                .GroupBy(e => e.UserAgent)
                .Select(g => new UserAgentDetails
                {
                    count = g.Count(),
                    lastseen = g.Max(e => e.Occurred), // gets latest time stamp in passed collection
                    useragent = g.Key
                })
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// The lowercase property names become the JSON field names, because the default serializer
        /// writes property names as they are declared.
        /// </summary>
        public class UserAgentDetails
        {
            public string useragent { get; set; } = "";
            public int count { get; set; }
            public DateTimeOffset lastseen { get; set; }
        }
    }
}

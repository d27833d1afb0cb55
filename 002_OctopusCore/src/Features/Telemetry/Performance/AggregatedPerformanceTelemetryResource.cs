/*
 * Turns one day's aggregated performance telemetry into serializable payloads, one per application
 * version. Create drops groups with no version, groups the rest by version, and builds one
 * resource for each version. Each resource's server info carries the hashes, the version and the
 * installation id. Its extension data maps each category that is not ignored to a JSON array of
 * Group objects. Group turns a source group's dimensions into JSON properties and trims its
 * duration histogram before serialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public class AggregatedPerformanceTelemetryResource
    {
        /// <summary>
        /// Private, so instances come only from Create.
        /// </summary>
        AggregatedPerformanceTelemetryResource(string date, PerformanceTelemetryServerInfo serverInfo, IDictionary<string,JToken> extensionData)
        {
            Date = date;
            ServerInfo = serverInfo;
            ExtensionData = extensionData;
        }

        public static IReadOnlyList<AggregatedPerformanceTelemetryResource> Create(string? serialNumberHash, string nodeNameHash, Guid installationId, PerformanceAggregatedTelemetry source, IReadOnlyList<string> ignoreCategories)
        {
            var ignore = ignoreCategories.ToHashSet();

            // A null serial number hash becomes an empty string. Ignored categories are filtered
            // inside each version group, after versions are grouped, so a version whose groups are
            // all ignored still yields a resource with empty extension data.
            return source.Groups.Where(g => g.ApplicationVersion != null).GroupBy(g => g.ApplicationVersion!).Select(groups => new AggregatedPerformanceTelemetryResource(source.Date, new PerformanceTelemetryServerInfo(serialNumberHash ?? "", nodeNameHash, groups.Key, installationId), groups.Where(g => !ignore.Contains(g.Category)).GroupBy(g => g.Category).ToDictionary(g => g.Key, g => JToken.FromObject(g.Select(grp => new Group(grp)))))).ToArray();
        }

        public string Date { get; }
        public PerformanceTelemetryServerInfo ServerInfo { get; }

        /// <summary>
        /// Each category key is written as its own JSON property alongside Date and ServerInfo.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string,JToken> ExtensionData { get; }
            
        public class Group
        {
            public Group(PerformanceAggregatedTelemetry.Group source)
            {
                // Each dimension becomes a property of the group's own JSON object through the
                // extension data attribute.
                ExtensionData = source.Dimensions.ToDictionary(s => s.Key, s => (JToken)new JValue(s.Value));
                // An all-zero histogram leaves Durations null, and the property attribute then
                // omits it from the JSON. Otherwise only trailing zeros are removed, so
                // [0,4,0,2,0,0] becomes [0,4,0,2] and each remaining index still lines up with
                // DurationBuckets.
                if (source.Durations.Any(d => d != 0))
                {
                     // Trim off any trailing zero durations as we only need to transmit these if we saw a record in that bucket
                    Durations = source.Durations.Reverse().SkipWhile(b => b == 0).Reverse().ToArray();
                }
                Count = source.Count;
            }

            [JsonExtensionData]
            public IDictionary<string,JToken> ExtensionData { get; }
            
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int? Count { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public int[]? Durations { get; }
        }
    }
}

using System.Collections.Immutable;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.Text;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Properties;

namespace Octopus.Core.Features.Telemetry.Performance
{
    /// <summary>
    /// Represents a computed summary of all the <see cref="PerformanceTelemetryRecord"/> recorded in a short list of
    /// <see cref="RawPerformanceTelemetryRecords"/> which encapsulates the builds of telemetry per day
    /// </summary>
    public class PerformanceAggregatedTelemetry
    {
        /// <summary>
        /// Upper bounds, inclusive, in the same unit as record durations; long.MaxValue last means
        /// FindIndex always finds a bucket, so the index is never -1.
        /// </summary>
        public static readonly long[] DurationBuckets = new[]
        {
            10, 20, 30, 40, 50, 60, 70, 80, 90,
            100, 200, 300, 400, 500, 600, 700, 800, 900,
            1000, 1250, 1500, 1750, 2000, 2500, 3000, 3500, 4000, 4500, 5000, 6000, 7000, 8000, 9000,
            10_000, 15_000,
            30_000, 60_000, 90_000, 120_000, 180_000, 240_000, 300_000, 600_000, 900_000, 1_800_000, 3_600_000, 5_400_000, 7_200_000,
            long.MaxValue,
        };
        
        /// <summary>
        /// Key includes dimensions, so records that differ in any dimension value land in separate
        /// groups.
        /// </summary>
        readonly Dictionary<(string? applicationVersion, string category, PerformanceTelemetryDimensions dimensions), Group> groups = new Dictionary<(string? applicationVersion, string category, PerformanceTelemetryDimensions dimensions), Group>();

        [JsonConstructor]
        protected PerformanceAggregatedTelemetry(string date, IEnumerable<Group> groups)
        {
            Date = date;
            // ToDictionary throws if two loaded groups share a version, category and dimensions
            // key.
            this.groups = groups.ToDictionary(g => (g.ApplicationVersion, g.Category, g.Dimensions));
        }

        public PerformanceAggregatedTelemetry(LocalDate date)
        {
            // Date is held as an ISO string, e.g. 2024-03-05, for serialization and reporting.
            Date = LocalDatePattern.Iso.Format(date);
        }

        public string Date { get; }
        public IEnumerable<Group> Groups => groups.Values;

        public bool HasData()
        {
            return groups.Any();
        }
        
        public void Add(PerformanceTelemetryRecord record)
        {
            // Uses the running server's version; the other overload lets loaded data keep its own
            // version.
            Add(OctopusApplication.NuGetVersion, record);
        }
        public void Add(string? applicationVersion, PerformanceTelemetryRecord record)
        {
            var key = (applicationVersion, record.Category, record.Dimensions);
            
            if (!groups.TryGetValue(key, out var group))
            {
                group = new Group(applicationVersion, record.Category, record.Dimensions);
                groups[key] = group;
            }

            if (record is { Duration: not null})
            {
                // Here we use Array.FindIndex with a predicate to go through our list of buckets from low -> high
                // to find the first bucket with a value >= our duration.
                // This then gives us a "bucketed duration table" that don't contain exact records but does let us turn
                // a large number of different telemetry records into a more managable set of buckets
                var durationBucketIndex =
                    Array.FindIndex(DurationBuckets, b => b >= record.Duration);
                // For example, a duration of 1100 falls in the 1250 bucket (index 19), and 10
                // falls in the 10 bucket (index 0).
                group.Durations[durationBucketIndex]++;
            }

            if (record.Count is not null)
            {
                // Count stays null until a record with a count arrives, so groups that only have
                // durations emit no Count.
                group.Count = (group.Count ?? 0) + record.Count;
            }
        }

        public class Group
        {
            public Group(string? applicationVersion, string category, PerformanceTelemetryDimensions dimensions)
            {
                ApplicationVersion = applicationVersion;
                Category = category;
                Dimensions = dimensions;
                // One counter per bucket, so indexes from Add always fit.
                Durations = new int[DurationBuckets.Length];
            }

            // We use an string?  here because older versions of the telem data here does not translate to named number or semver
            public string? ApplicationVersion { get; }
            public string Category { get; }
            public PerformanceTelemetryDimensions Dimensions { get; }
            /// <summary>
            /// Settable so deserialized groups can replace the array; its length is then not
            /// checked against DurationBuckets.
            /// </summary>
            public int[] Durations { get; set; }
            public int? Count { get; set; }
        }
    }
}

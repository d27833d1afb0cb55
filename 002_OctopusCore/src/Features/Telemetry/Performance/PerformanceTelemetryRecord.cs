/*
 * Holds one immutable telemetry entry: the day it belongs to, an optional count and duration, a
 * category and its dimensions.
 */
using NodaTime;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public class PerformanceTelemetryRecord
    {
        public PerformanceTelemetryRecord(LocalDate date, int? count, long? duration, string category, PerformanceTelemetryDimensions dimensions)
        {
            Date = date;
            Count = count;
            Duration = duration;
            Category = category;
            Dimensions = dimensions;
        }

        public LocalDate Date { get; }
        /// <summary>
        /// Null for purely timed entries such as web requests; the generic Record call sets it to
        /// 1.
        /// </summary>
        public int? Count { get; }
        public long? Duration { get; }
        public string Category { get; }
        public PerformanceTelemetryDimensions Dimensions { get; }
    }
}

/*
 * Implements IPerformanceTelemetry with no effect. Every recording, flush, delete and cleanup
 * method has an empty body, so calls are accepted and their arguments discarded.
 * GetCompletedTelemetry returns an empty immutable list, so a caller looping over completed days
 * finds nothing to send or remove.
 */
using System.Collections.Immutable;
using NodaTime;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public class NullPerformanceTelemetry : IPerformanceTelemetry
    {
        /// <summary>
        /// The explicit interface member forwards to the public method, passing the in arguments by
        /// readonly reference, so both call paths reach the same empty body.
        /// </summary>
        void IPerformanceTelemetry.RecordEventsMigrated(in TimeSpan time, in int numberOfEventsConverted, in int numberOfEventsThatFailedToConvert)
        {
            RecordEventsMigrated(in time, in numberOfEventsConverted, in numberOfEventsThatFailedToConvert);
        }
        
        public void StartFlushLoop()
        {
        }

        public void RecordWebRequest(string route, string method, int statusCode, long duration)
        {
        }

        public void RecordTransaction(string transactionName, long duration)
        {
        }

        public void RecordEventsMigrated(in TimeSpan time, in int numberOfEventsConverted, in int numberOfEventsThatFailedToConvert)
        {
        }

        public void RecordBackgroundJob(string jobName, bool wasSuccessful, long duration)
        {
        }

        public void RecordPortalOperation(string source, string operation, bool resultsDiscarded, bool? isVersionControlled, long duration)
        {
        }

        public void Record(string category, PerformanceTelemetryDimensions dimensions)
        {
        }

        public void DeleteTelemetry(LocalDate telemetryDate)
        {
        }

        public void Cleanup()
        {
        }

        public IImmutableList<(LocalDate TelemetryDate, PerformanceAggregatedTelemetry AggregatedTelemetry)> GetCompletedTelemetry()
        {
            return ImmutableList<(LocalDate date, PerformanceAggregatedTelemetry aggregatedTelemetry)>.Empty;
        }
    }
}

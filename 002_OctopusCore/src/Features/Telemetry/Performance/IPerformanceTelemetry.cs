/*
 * Records performance telemetry and returns completed telemetry aggregated by date. StartFlushLoop
 * starts the flush loop. The Record methods add measurements by category. GetCompletedTelemetry
 * returns pairs of date and aggregate, and DeleteTelemetry removes the data for one date.
 */
using System;
using NodaTime;
using System.Collections.Immutable;

namespace Octopus.Core.Features.Telemetry.Performance;

public interface IPerformanceTelemetry
{
    void StartFlushLoop();

    void RecordWebRequest(string route, string method, int statusCode, long duration);
    void RecordTransaction(string transactionName, long duration);
    /// <summary>
    /// All three parameters are marked in, so they are passed by read-only reference.
    /// </summary>
    void RecordEventsMigrated(in TimeSpan time, in int numberOfEventsConverted, in int numberOfEventsThatFailedToConvert);
    void RecordBackgroundJob(string jobName, bool wasSuccessful, long duration);
    void RecordPortalOperation(string source, string operation, bool resultsDiscarded, bool? isVersionControlled, long duration);
    void Record(string category, PerformanceTelemetryDimensions dimensions);
    void DeleteTelemetry(LocalDate telemetryDate);
    void Cleanup();
    /// <summary>
    /// Returns an immutable list of named tuples, one per completed date.
    /// </summary>
    IImmutableList<(LocalDate TelemetryDate, PerformanceAggregatedTelemetry AggregatedTelemetry)> GetCompletedTelemetry();
}

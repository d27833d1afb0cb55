/*
 * Implements the performance telemetry interface with members that do nothing, so code needing
 * telemetry can run in the CLI without recording, storing or deleting any data. Every method body
 * is empty except GetCompletedTelemetry, which returns an empty list.
 */
using System;
using System.Collections.Immutable;
using NodaTime;
using Octopus.Core.Features.Telemetry.Performance;

namespace Octopus.Migrator.Cli.Plumbing;

// We don't care about Telemetry in the CLI so NullPerformance is more 
// appropriate 
public class NullPerformanceTelemetry : IPerformanceTelemetry
{
    /// <summary>
    /// Starts no loop or background work, so calling it has no effect.
    /// </summary>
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

    public void RecordPortalOperation(
        string source,
        string operation,
        bool resultsDiscarded,
        bool? isVersionControlled,
        long duration)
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
        // Returns an empty list rather than null, so callers can iterate the result without a null
        // check and always find no completed days.
        return ImmutableList<(LocalDate, PerformanceAggregatedTelemetry)>.Empty;
    }
}

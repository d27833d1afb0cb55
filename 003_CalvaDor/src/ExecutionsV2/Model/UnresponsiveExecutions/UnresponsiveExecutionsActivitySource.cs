/*
 * Creates tracing activities for unresponsive execution detection that carry on a trace whose
 * trace and span ids travel in message headers. The root method rebuilds the detection span from
 * those ids. The link method starts a child of it, linked both ways to whatever activity is
 * current. Both restore Activity.Current, so the caller's ambient activity is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NodaTime;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

public static class UnresponsiveExecutionsActivitySource
{
    static readonly ActivitySource Source = ExecutionsActivitySources.Unresponsive;

    /// <summary>
    /// Returns null when either header is missing. CreateActivity can also return null when no
    /// listener takes the source, so every later step is null-guarded.
    /// </summary>
    public static Activity? StartNewRootActivity(IReadOnlyDictionary<string, string?> messageHeaders, Instant startTime, ProcessExecutionId processExecutionId)
    {
        var traceId = messageHeaders.GetValueOrDefault("UnresponsiveExecutionDetectionTraceId");
        var spanId = messageHeaders.GetValueOrDefault("UnresponsiveExecutionDetectionSpanId");

        if (traceId == null || spanId == null)
        {
            return null;
        }

        var currentActivity = Activity.Current;
        // Creating with Activity.Current cleared means the parent comes only from the header trace
        // id and not from the ambient activity.
        var activity = WithoutCurrentActivityContext(() =>
        {
            // The parent context uses a default span id, so the activity belongs to the header
            // trace without naming a parent span.
            var activity = Source.CreateActivity(
                "UnresponsiveExecutionDetection",
                ActivityKind.Internal,
                new ActivityContext(ActivityTraceId.CreateFromString(traceId), default, ActivityTraceFlags.Recorded));

            // Gives the activity the span id from the headers, so spans recorded elsewhere with
            // that span id as parent connect to it.
            activity?.SetSpanId(ActivitySpanId.CreateFromString(spanId));

            // Backdates the start to the given instant instead of the moment this code runs.
            activity?.SetStartTime(startTime.ToDateTimeUtc());
            activity?.SetTag(ActivityTags.ResilientExecutionsProcessExecutionId, processExecutionId);

            return activity?.Start();
        });
        // Start makes the new activity current, so the saved activity is put back here.
        Activity.Current = currentActivity;

        return activity;
    }

    /// <summary>
    /// Starts a child of the given trace and span, backdated when startTime has a value. The name
    /// defaults to the calling member's name.
    /// </summary>
    static Activity? StartNewActivityAndLinkToActivityCurrent(
        ActivityTraceId activityTraceId,
        ActivitySpanId parentSpanId,
        [CallerMemberName] string name = "",
        Instant? startTime = null)
    {
        var previousActivity = Activity.Current;

        var newActivity = Source.CreateActivity(
            name,
            ActivityKind.Internal,
            new ActivityContext(activityTraceId, parentSpanId, ActivityTraceFlags.Recorded));
        if (startTime.HasValue)
        {
            newActivity?.SetStartTime(startTime.Value.ToDateTimeUtc());
        }
        newActivity?.Start();

        // Links go both ways so either trace can be followed to the other; they are skipped when
        // nothing was current or no activity was created.
        if (previousActivity != null && newActivity != null)
        {
            newActivity.AddLink(new ActivityLink(previousActivity.Context));
            previousActivity.AddLink(new ActivityLink(newActivity.Context));
        }

        // Start made the new activity current; restoring the previous one leaves the caller's
        // context unchanged.
        Activity.Current = previousActivity;

        return newActivity;
    }

    /// <summary>
    /// Returns null unless both header ids are present; malformed ids are passed straight to
    /// CreateFromString.
    /// </summary>
    public static Activity? StartNewActivityAndLinkToActivityCurrent(IReadOnlyDictionary<string, string?> messageHeaders, [CallerMemberName] string name = "")
    {
        var traceId = messageHeaders.GetValueOrDefault("UnresponsiveExecutionDetectionTraceId");
        var spanId = messageHeaders.GetValueOrDefault("UnresponsiveExecutionDetectionSpanId");

        if (traceId != null && spanId != null)
        {
            return StartNewActivityAndLinkToActivityCurrent(ActivityTraceId.CreateFromString(traceId), ActivitySpanId.CreateFromString(spanId), name);
        }

        return null;
    }

    /// <summary>
    /// The finally block restores the previous current activity even if the action throws.
    /// </summary>
    static Activity? WithoutCurrentActivityContext(Func<Activity?> action)
    {
        var previousActivity = Activity.Current;

        try
        {
            Activity.Current = null;
            return action();
        }
        finally
        {
            Activity.Current = previousActivity;
        }
    }
}

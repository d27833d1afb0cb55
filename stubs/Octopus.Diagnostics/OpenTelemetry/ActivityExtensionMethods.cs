// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;
using System.Reflection;

namespace Octopus.Diagnostics.OpenTelemetry;

public static class ActivityExtensionMethods
{
    const string SpanIdPropertyName = "Octopus.Diagnostics.AssignedSpanId";

    /// <summary>The activity itself, then its parent, its parent's parent and so on up to the root (in-process parents only).</summary>
    public static IEnumerable<Activity> SelfAndAncestors(this Activity activity)
    {
        for (var current = activity; current != null; current = current.Parent)
            yield return current;
    }

    /// <summary>
    /// Asks for the span id an activity gets when it starts (call it before Start), so that a span can
    /// be given an id that was stored earlier. It takes effect only while the listener from
    /// <see cref="SetupSpanIdAssignmentActivityListener"/> is alive.
    /// </summary>
    public static void SetSpanId(this Activity activity, ActivitySpanId spanId)
    {
        activity.SetCustomProperty(SpanIdPropertyName, spanId);
        if (activity.Id is not null) // already started
            AssignSpanId(activity);
    }

    /// <summary>
    /// Starts listening to every activity and gives each one that asked for a span id (through
    /// <see cref="SetSpanId"/>) that id as it starts. Dispose the listener to stop.
    /// </summary>
    public static ActivityListener SetupSpanIdAssignmentActivityListener()
    {
        var listener = new ActivityListener
        {
            ShouldListenTo = _ => true,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.None,
            ActivityStarted = AssignSpanId
        };
        ActivitySource.AddActivityListener(listener);
        return listener;
    }

    static readonly FieldInfo[] SpanIdFields = typeof(Activity)
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(f => f.Name.Contains("spanId", StringComparison.OrdinalIgnoreCase) && !f.Name.Contains("parent", StringComparison.OrdinalIgnoreCase))
        .ToArray();

    static readonly FieldInfo? IdField = typeof(Activity)
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
        .FirstOrDefault(f => f.Name == "_id" && f.FieldType == typeof(string));

    static void AssignSpanId(Activity activity)
    {
        if (activity.GetCustomProperty(SpanIdPropertyName) is not ActivitySpanId spanId || activity.IdFormat != ActivityIdFormat.W3C)
            return;
        var hex = spanId.ToHexString();
        foreach (var field in SpanIdFields)
        {
            if (field.FieldType == typeof(string))
                field.SetValue(activity, hex);
            else if (field.FieldType == typeof(ActivitySpanId))
                field.SetValue(activity, spanId);
        }
        // The W3C id ("00-trace-span-flags") is cached once built: build it again from the new span id.
        IdField?.SetValue(activity, null);
    }

    /// <summary>
    /// Keeps the activity in the trace only if it lasts at least <paramref name="duration"/>: a shorter
    /// one is dropped (its recorded flag is cleared) when the returned scope is disposed.
    /// </summary>
    public static DurationThresholdActivity TraceIfDurationExceeds(this Activity? activity, TimeSpan duration)
        => new(activity, duration);

    /// <summary>
    /// When the returned scope is disposed after the activity has lasted longer than
    /// <paramref name="duration"/> while its trace is not being recorded, a recorded copy of it (name,
    /// kind, start time, tags, links) is written, so that slow work shows up even in unsampled traces.
    /// </summary>
    public static IDisposable EmitCopyOfTraceIfDurationExceeds(this Activity activity, TimeSpan duration)
        => new EmitCopyScope(activity, duration);

    sealed class EmitCopyScope : IDisposable
    {
        readonly Activity activity;
        readonly TimeSpan duration;

        public EmitCopyScope(Activity activity, TimeSpan duration)
        {
            this.activity = activity;
            this.duration = duration;
        }

        public void Dispose()
        {
            var elapsed = DateTime.UtcNow - activity.StartTimeUtc;
            if (elapsed <= duration || activity.Recorded)
                return;

            // Started from the same source under a recorded parent context, so that a parent-based
            // sampler keeps it.
            var parent = new ActivityContext(activity.TraceId, activity.ParentSpanId, activity.ActivityTraceFlags | ActivityTraceFlags.Recorded);
            var current = Activity.Current;
            var copy = activity.Source.StartActivity(activity.OperationName, activity.Kind, parent, activity.TagObjects, activity.Links, activity.StartTimeUtc);
            if (copy is not null)
            {
                copy.SetTag("trace.copied_because_duration_exceeded_ms", duration.TotalMilliseconds);
                copy.SetEndTime(activity.StartTimeUtc + elapsed);
                copy.Stop();
            }
            Activity.Current = current;
        }
    }
}

/// <summary>An activity that is kept in the trace only when it lasts at least a given time.</summary>
public sealed class DurationThresholdActivity : IDisposable
{
    readonly TimeSpan duration;

    public DurationThresholdActivity(Activity? activity, TimeSpan duration)
    {
        Activity = activity;
        this.duration = duration;
    }

    public Activity? Activity { get; }

    public DurationThresholdActivity SetTag(string key, object? value)
    {
        Activity?.SetTag(key, value);
        return this;
    }

    public DurationThresholdActivity AddTag(string key, object? value)
    {
        Activity?.AddTag(key, value);
        return this;
    }

    public void Dispose()
    {
        if (Activity is null)
            return;
        if (DateTime.UtcNow - Activity.StartTimeUtc < duration)
        {
            Activity.ActivityTraceFlags &= ~ActivityTraceFlags.Recorded;
            Activity.IsAllDataRequested = false;
        }
        Activity.Dispose();
    }
}

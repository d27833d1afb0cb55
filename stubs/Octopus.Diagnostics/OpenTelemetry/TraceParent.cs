// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;

namespace Octopus.Diagnostics.OpenTelemetry;

/// <summary>
/// The W3C trace context of a parent span: trace id, the parent's span id and the trace flags. Its
/// text form is the traceparent header, "00-{32 hex trace id}-{16 hex span id}-{2 hex flags}" (55 characters).
/// </summary>
public sealed record TraceParent(ActivityTraceId TraceId, ActivitySpanId ParentSpanId, ActivityTraceFlags TraceFlags)
{
    /// <summary>A parent whose trace is recorded.</summary>
    public TraceParent(ActivityTraceId traceId, ActivitySpanId parentSpanId)
        : this(traceId, parentSpanId, ActivityTraceFlags.Recorded)
    {
    }

    public override string ToString()
        => $"00-{TraceId.ToHexString()}-{ParentSpanId.ToHexString()}-{((int)TraceFlags):x2}";

    /// <summary>Reads the text form written by <see cref="ToString"/>.</summary>
    public static TraceParent Parse(string value)
    {
        var parts = value.Trim().Split('-');
        if (parts.Length != 4 || parts[1].Length != 32 || parts[2].Length != 16 || parts[3].Length != 2)
            throw new FormatException($"'{value}' is not a W3C traceparent value");
        return new TraceParent(
            ActivityTraceId.CreateFromString(parts[1].AsSpan()),
            ActivitySpanId.CreateFromString(parts[2].AsSpan()),
            (ActivityTraceFlags)Convert.ToInt32(parts[3], 16));
    }
}

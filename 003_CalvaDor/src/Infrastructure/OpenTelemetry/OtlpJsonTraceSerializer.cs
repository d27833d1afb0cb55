/*
 * Turns a batch of finished activities into OTLP trace JSON, one line per chunk, written to a
 * stream through a reusable byte buffer. Serialize walks the batch, keeps up to
 * maxActivitiesPerLine activities that pass the filter, and groups them by source name in a
 * per-thread dictionary. WriteResourceSpans then emits one resourceSpans object with one scope
 * entry per group, and WriteSpan fills each span through the tag, event, link and flag helpers.
 * All writing goes through a per-thread Utf8JsonWriter whose output lands in StreamWriter, which
 * copies each committed block to the stream. ResetPooledResources must run before every chunk,
 * because it empties the groups and points the writer at a fresh StreamWriter.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public static partial class OtlpJsonTraceSerializer
{
    /// <summary>
    /// Property names pre-encoded once as JsonEncodedText, so each write reuses the encoded bytes
    /// instead of escaping the name again; the strings are the lowerCamelCase field names of the
    /// OTLP JSON trace format.
    /// </summary>
    private static class Keys
    {
        public static readonly JsonEncodedText ResourceSpans = JsonEncodedText.Encode("resourceSpans");
        public static readonly JsonEncodedText Resource = JsonEncodedText.Encode("resource");
        public static readonly JsonEncodedText Attributes = JsonEncodedText.Encode("attributes");

        public static readonly JsonEncodedText ScopeSpans = JsonEncodedText.Encode("scopeSpans");
        public static readonly JsonEncodedText Scope = JsonEncodedText.Encode("scope");
        public static readonly JsonEncodedText Name = JsonEncodedText.Encode("name");
        public static readonly JsonEncodedText Version = JsonEncodedText.Encode("version");

        public static readonly JsonEncodedText Spans = JsonEncodedText.Encode("spans");

        public static readonly JsonEncodedText TraceId = JsonEncodedText.Encode("traceId");
        public static readonly JsonEncodedText SpanId = JsonEncodedText.Encode("spanId");
        public static readonly JsonEncodedText ParentSpanId = JsonEncodedText.Encode("parentSpanId");
        public static readonly JsonEncodedText Kind = JsonEncodedText.Encode("kind");
        public static readonly JsonEncodedText StartTimeUnixNano = JsonEncodedText.Encode("startTimeUnixNano");
        public static readonly JsonEncodedText EndTimeUnixNano = JsonEncodedText.Encode("endTimeUnixNano");
        public static readonly JsonEncodedText TraceState = JsonEncodedText.Encode("traceState");

        public static readonly JsonEncodedText Key = JsonEncodedText.Encode("key");
        public static readonly JsonEncodedText Value = JsonEncodedText.Encode("value");
        public static readonly JsonEncodedText StringValue = JsonEncodedText.Encode("stringValue");
        public static readonly JsonEncodedText BoolValue = JsonEncodedText.Encode("boolValue");
        public static readonly JsonEncodedText IntValue = JsonEncodedText.Encode("intValue");
        public static readonly JsonEncodedText DoubleValue = JsonEncodedText.Encode("doubleValue");
        public static readonly JsonEncodedText BytesValue = JsonEncodedText.Encode("bytesValue");
        public static readonly JsonEncodedText ArrayValue = JsonEncodedText.Encode("arrayValue");
        public static readonly JsonEncodedText Values = JsonEncodedText.Encode("values");

        public static readonly JsonEncodedText Events = JsonEncodedText.Encode("events");
        public static readonly JsonEncodedText TimeUnixNano = JsonEncodedText.Encode("timeUnixNano");

        public static readonly JsonEncodedText Links = JsonEncodedText.Encode("links");

        public static readonly JsonEncodedText Status = JsonEncodedText.Encode("status");
        public static readonly JsonEncodedText Message = JsonEncodedText.Encode("message");

        public static readonly JsonEncodedText Flags = JsonEncodedText.Encode("flags");
        public static readonly JsonEncodedText Code = JsonEncodedText.Encode("code");
    }

    /// <summary>
    /// Growable byte array that the caller owns and passes to every Serialize call, so a size
    /// reached by resizing carries over to later calls.
    /// </summary>
    public class ByteBuffer
    {
        public const int MaxBufferSize = 104857600; // 100 MB

        /// <summary>
        /// Array.Resize copies the existing bytes into the new array and replaces Value;
        /// StreamWriter reads buffer.Value on each call, so it always sees the current array.
        /// </summary>
        public void Resize(int newSize)
        {
            ArgumentOutOfRangeException.ThrowIfGreaterThan(newSize, MaxBufferSize, nameof(newSize));
            Array.Resize(ref Value, newSize);
        }

        // Generous default as most batches are a lot smaller.
        public byte[] Value = new byte[750000];
    }

    /// <summary>
    /// Each output line holds at most this many activities that passed the filter; a bigger batch
    /// is split across several lines.
    /// </summary>
    public const int DefaultMaxActivitiesPerLine = 1000;

    /// <summary>
    /// These three fields are [ThreadStatic], so each thread keeps its own pool, grouping and
    /// writer. A Serialize call that runs on the same thread while another is in progress would
    /// reset them partway through.
    /// </summary>
    [ThreadStatic] private static Stack<List<Activity>>? activityListPool;
    [ThreadStatic] private static Dictionary<string, List<Activity>>? scopeTracesList;
    [ThreadStatic] private static Utf8JsonWriter? writer;

    /// <summary>
    /// Writes nothing for an empty batch. A chunk in which the filter rejects every activity still
    /// produces a line, with an empty scopeSpans array.
    /// </summary>
    public static void Serialize(in Batch<Activity> batch, Resource resource, ByteBuffer buffer, Stream stream, Func<Activity, bool>? filter, int maxActivitiesPerLine = DefaultMaxActivitiesPerLine)
    {
        // Sets up or clears the per-thread state and connects the writer to this buffer and stream
        // before any JSON is written.
        ResetPooledResources(buffer, stream);

        using var batchEnumerator = batch.GetEnumerator();
        var hasNextActivity = batchEnumerator.MoveNext();

        // Once batch of traces exceeds the maxLinesPerBlock,
        // write data to the stream, reset local pooled resources and continue writing
        while (hasNextActivity)
        {
            var currentCount = 0;
            while (currentCount < maxActivitiesPerLine && hasNextActivity)
            {
                var activity = batchEnumerator.Current;
                // The enumerator moves ahead before the filter runs, so hasNextActivity already
                // says whether anything follows the current activity; both loops and the final
                // reset depend on this.
                hasNextActivity = batchEnumerator.MoveNext();
                // Only activities that pass the filter count toward maxActivitiesPerLine. Rejected
                // ones are skipped but still consume enumeration.
                if (filter is null || filter(activity))
                {
                    currentCount++;
                    // Activities are grouped by source name alone, so sources with the same name
                    // share one scope entry.
                    if (!scopeTracesList!.TryGetValue(activity.Source.Name, out var activities))
                    {
                        // Reuses a list emptied by an earlier reset when one is available, which
                        // avoids allocating a list per scope per chunk.
                        activities = activityListPool!.Count > 0
                            ? activityListPool.Pop()
                            : [];

                        scopeTracesList[activity.Source.Name] = activities;
                    }

                    activities.Add(activity);
                }
            }

            // The resource and scope data are repeated on every line, so each line is a complete
            // OTLP request by itself.
            writer!.WriteStartObject();
            WriteResourceSpans(resource);
            writer.WriteEndObject();
            // Flush commits the writer's pending bytes through StreamWriter.Advance, which writes
            // them to the stream. It must come before the newline so the newline follows the JSON.
            writer.Flush();
            stream.Write("\n"u8);

            // No reset follows the last chunk. The lists stay filled until the next Serialize call
            // recycles them.
            if (hasNextActivity)
            {
                // Reset the local pooled resources for the next segment of activities in the batch
                ResetPooledResources(buffer, stream);
            }
        }
    }

    /// <summary>
    /// On a thread's first call, it only creates the empty pool and dictionary. On later calls, it
    /// clears each grouped list, pushes it onto the pool and empties the dictionary. Either way, it
    /// gives the writer a new StreamWriter whose position starts at 0.
    /// </summary>
    private static void ResetPooledResources(ByteBuffer buffer, Stream stream)
    {
        if (activityListPool is null || scopeTracesList is null)
        {
            activityListPool = new Stack<List<Activity>>();
            scopeTracesList = [];
        }
        else
        {
            foreach (var kvp in scopeTracesList)
            {
                kvp.Value.Clear();
                activityListPool?.Push(kvp.Value);
            }

            scopeTracesList.Clear();
        }

        // A new StreamWriter means the next line is written from the start of buffer.Value again.
        var stateStream = new StreamWriter(buffer, stream);
        if (writer is null)
        {
            // Validation is turned off, so the helpers must balance every start and end call
            // themselves; the writer will not catch a missing one.
            writer = new Utf8JsonWriter(stateStream, new() { SkipValidation = true });
        }
        else
        {
            // Reset keeps the cached writer and its options but drops its old state and targets
            // the new output.
            writer.Reset(stateStream);
        }
    }

    private static void WriteResourceSpans(Resource resource)
    {
        // 20 bytes hold the longest 64-bit integer text, such as the 20 digits of ulong.MaxValue
        // or "-9223372036854775808". The 2 extra bytes let WriteUnixNano append its two zeros.
        Span<byte> longBuffer = stackalloc byte[
            20 // UInt64 String length
            + 2 /* two empty bytes appended to Unix time Nanosecond precision */];

        writer!.WriteStartArray(Keys.ResourceSpans);
        writer.WriteStartObject();

        writer.WriteStartObject(Keys.Resource);

        // Only the Resource.Empty instance is skipped by reference. Any other resource, even one
        // with no attributes, goes through the loop.
        if (!ReferenceEquals(resource, Resource.Empty))
        {
            // The attributes array is opened only when the first item arrives, so an empty
            // collection writes no key at all. The same pattern is used for every optional array
            // below.
            var attributes = false;
            foreach (var tag in resource.Attributes)
            {
                if (!attributes)
                {
                    attributes = true;
                    writer.WriteStartArray(Keys.Attributes);
                }

                WriteTag(tag, longBuffer);
            }

            if (attributes)
            {
                writer.WriteEndArray();
            }
        }

        writer.WriteEndObject();

        writer.WriteStartArray(Keys.ScopeSpans);
        // Each dictionary entry becomes one scopeSpans element, holding the scope object followed
        // by that group's spans.
        foreach (var (name, activities) in scopeTracesList!)
        {
            // A list is added to the dictionary only together with its first activity, so index 0
            // always exists. The version and tags come from that first activity's source.
            var activity = activities[0];
            var activitySourceInfo = activity.Source;

            writer.WriteStartObject();

            writer.WriteStartObject(Keys.Scope);
            writer.WriteString(Keys.Name, name);
            if (activitySourceInfo.Version is not null)
            {
                writer.WriteString(Keys.Version, activitySourceInfo.Version);
            }
            if (activitySourceInfo.Tags is not null)
            {
                var attributes = false;
                foreach (var tag in activitySourceInfo.Tags)
                {
                    if (!attributes)
                    {
                        attributes = true;
                        writer.WriteStartArray(Keys.Attributes);
                    }
                    WriteTag(tag, longBuffer);
                }

                if (attributes)
                {
                    writer.WriteEndArray();
                }
            }

            writer.WriteEndObject();

            writer.WriteStartArray(Keys.Spans);

            foreach (var capturedActivity in activities!)
            {
                WriteSpan(capturedActivity, in longBuffer);
            }

            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();

        writer.WriteEndArray();
    }

    private static void WriteSpan(Activity activity, in Span<byte> longBuffer)
    {
        writer!.WriteStartObject();

        writer.WriteString(Keys.TraceId, activity.TraceId.ToHexString());
        writer.WriteString(Keys.SpanId, activity.SpanId.ToHexString());
        // A parent id is written only when one exists.
        if (activity.ParentSpanId != default)
        {
            writer.WriteString(Keys.ParentSpanId, activity.ParentSpanId.ToHexString());
        }

        writer.WriteString(Keys.Name, activity.DisplayName);
        // ActivityKind starts at Internal = 0, while OTLP SpanKind reserves 0 for unspecified and
        // starts Internal at 1. For example, Server (1) is written as 2.
        writer.WriteNumber(Keys.Kind, (int)activity.Kind + 1);

        WriteUnixNano(Keys.StartTimeUnixNano, activity.StartTimeUtc, longBuffer);
        // End time is start plus Duration, so a span still running with zero duration gets an end
        // equal to its start.
        WriteUnixNano(Keys.EndTimeUnixNano, activity.StartTimeUtc + activity.Duration, longBuffer);

        if (activity.TraceStateString is not null)
        {
            writer.WriteString(Keys.TraceState, activity.TraceStateString);
        }

        // Span flags combine the W3C trace flags with whether the parent context came from a
        // remote process.
        WriteFlags(activity.ActivityTraceFlags, activity.Context.IsRemote);

        // Status tags are taken out here and not written as attributes; their parsed values are
        // handed on to WriteStatus.
        WriteTags(activity, longBuffer, out var statusCode, out var statusMessage);

        WriteEvents(activity, in longBuffer);

        WriteLinks(activity, longBuffer);

        WriteStatus(activity, statusCode, statusMessage);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes every tag except the two status keys into one attributes array and returns the status
    /// values through the out parameters; both are null if those keys are absent.
    /// </summary>
    private static void WriteTags(Activity activity, Span<byte> longBuffer, out StatusCode? statusCode, out string? statusMessage)
    {
        statusCode = null;
        statusMessage = null;

        var attributes = false;
        foreach (ref readonly var tag in activity.EnumerateTagObjects())
        {
            switch (tag.Key)
            {
                // Filter out specific keys and appropriately set StatusCode & Message
                case "otel.status_code":
                    // The value must be a string matching UNSET, ERROR or OK, ignoring case. For
                    // example, "error" gives StatusCode.Error, while "failed" or a non-string
                    // value gives null. A later tag with the same key overrides an earlier one.
                    statusCode = tag.Value switch
                    {
                        not null when "UNSET".Equals(tag.Value as string, StringComparison.OrdinalIgnoreCase)
                            => StatusCode.Unset,
                        not null when "ERROR".Equals(tag.Value as string, StringComparison.OrdinalIgnoreCase)
                            => StatusCode.Error,
                        not null when "OK".Equals(tag.Value as string, StringComparison.OrdinalIgnoreCase)
                            => StatusCode.Ok,
                        _ => null
                    };
                    break;
                case "otel.status_description":
                    // A non-string description becomes null through the as cast.
                    statusMessage = tag.Value as string;
                    break;

                default:
                    if (!attributes)
                    {
                        writer!.WriteStartArray(Keys.Attributes);
                        attributes = true;
                    }
                    WriteTag(tag, longBuffer);
                    break;
            }
        }

        if (attributes)
        {
            writer!.WriteEndArray();
        }
    }

    /// <summary>
    /// Writes one OTLP KeyValue object: the key as text, then the value wrapped by WriteAnyValue.
    /// </summary>
    private static void WriteTag(in KeyValuePair<string, object?> tag, Span<byte> longBuffer)
    {
        writer!.WriteStartObject();
        writer.WriteString(Keys.Key, tag.Key);
        writer.WritePropertyName(Keys.Value);
        WriteAnyValue(tag.Value, longBuffer);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Always writes exactly one object, which holds one typed field or nothing. The recursive flag
    /// stops arrays from nesting, because items of an array are written with recursive set to true.
    /// </summary>
    private static void WriteAnyValue(object? value, Span<byte> longBuffer, bool recursive = false)
    {
        writer!.WriteStartObject();

        switch (value)
        {
            case string stringValue:
                writer.WriteString(Keys.StringValue, stringValue);
                break;
            case bool boolValue:
                writer.WriteBoolean(Keys.BoolValue, boolValue);
                break;
            case byte byteValue:
                writer.WriteNumber(Keys.IntValue, byteValue);
                break;
            case sbyte sbyteValue:
                writer.WriteNumber(Keys.IntValue, sbyteValue);
                break;
            case short shortValue:
                writer.WriteNumber(Keys.IntValue, shortValue);
                break;
            case ushort ushortValue:
                writer.WriteNumber(Keys.IntValue, ushortValue);
                break;
            case int intValue:
                writer.WriteNumber(Keys.IntValue, intValue);
                break;
            case uint uintValue:
                writer.WriteNumber(Keys.IntValue, uintValue);
                break;
            // 64-bit integers are written as JSON strings, as OTLP JSON encodes int64 values, so
            // no precision is lost in parsers that read numbers as doubles. For example, 42L
            // becomes "42".
            case long longValue:
            {
                Utf8Formatter.TryFormat(longValue, longBuffer, out var written);
                writer.WriteString(Keys.IntValue, longBuffer[..written]);
                break;
            }
            case ulong ulongValue:
            {
                Utf8Formatter.TryFormat(ulongValue, longBuffer, out var written);
                writer.WriteString(Keys.IntValue, longBuffer[..written]);
                break;
            }
            case float floatValue:
                writer.WriteNumber(Keys.DoubleValue, floatValue);
                break;
            case double doubleValue:
                writer.WriteNumber(Keys.DoubleValue, doubleValue);
                break;
            // A nested array fails the !recursive guard and falls through to the default case, so
            // it becomes the text of its ToString, such as "System.Int32[]".
            case Array arrayValue when !recursive:
            {
                // Only an exact byte[] becomes base64 bytesValue; other arrays are written element
                // by element.
                if (arrayValue.GetType() == typeof(byte[]))
                {
                    writer.WriteBase64String(Keys.BytesValue, (byte[])arrayValue);
                }
                else
                {
                    writer.WriteStartObject(Keys.ArrayValue);
                    writer.WriteStartArray(Keys.Values);
                    foreach (var arrayValueItem in arrayValue)
                    {
                        WriteAnyValue(arrayValueItem, longBuffer, true);
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }

                break;
            }
            // A null value leaves the object empty: {}.
            case null:
                break;
            default:
                // Other types, such as decimal or char, are written as invariant-culture text. If
                // conversion throws or returns null, the object stays empty.
                try
                {
                    var convertedValue = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (convertedValue is not null)
                    {
                        writer.WriteString(Keys.StringValue, convertedValue);
                    }
                }
                catch { /* Catch silently */ }

                break;
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Each event writes its name, its timestamp converted to UTC, and its attributes only when it
    /// has tags. The events key appears only if at least one event exists.
    /// </summary>
    private static void WriteEvents(Activity activity, in Span<byte> longBuffer)
    {
        var events = false;
        foreach (ref readonly var @event in activity.EnumerateEvents())
        {
            if (!events)
            {
                writer!.WriteStartArray(Keys.Events);
                events = true;
            }
            writer!.WriteStartObject();

            writer.WriteString(Keys.Name, @event.Name);
            // The event timestamp is a DateTimeOffset, so UtcDateTime is taken first, so that the
            // epoch subtraction in WriteUnixNano is in UTC.
            WriteUnixNano(Keys.TimeUnixNano, @event.Timestamp.UtcDateTime, in longBuffer);

            var attributes = false;
            foreach (ref readonly var tag in @event.EnumerateTagObjects())
            {
                if (!attributes)
                {
                    attributes = true;
                    writer.WriteStartArray(Keys.Attributes);
                }

                WriteTag(tag, longBuffer);
            }

            if (attributes)
            {
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        if (events)
        {
            writer!.WriteEndArray();
        }
    }

    /// <summary>
    /// Each link writes the linked trace and span ids, its trace state if set, its attributes, and
    /// the same flag encoding as spans. The links key appears only if at least one link exists.
    /// </summary>
    private static void WriteLinks(Activity activity, Span<byte> longBuffer)
    {
        var links = false;
        foreach (ref readonly var link in activity.EnumerateLinks())
        {
            if (!links)
            {
                writer!.WriteStartArray(Keys.Links);
                links = true;
            }

            writer!.WriteStartObject();
            writer.WriteString(Keys.TraceId, link.Context.TraceId.ToHexString());
            writer.WriteString(Keys.SpanId, link.Context.SpanId.ToHexString());
            if (link.Context.TraceState is not null)
            {
                writer.WriteString(Keys.TraceState, link.Context.TraceState);
            }

            // A link whose Tags is null is not enumerated at all, so it writes no attributes key.
            if (link.Tags is not null)
            {
                var attributes = false;
                foreach (ref readonly var tag in link.EnumerateTagObjects())
                {
                    if (!attributes)
                    {
                        attributes = true;
                        writer.WriteStartArray(Keys.Attributes);
                    }

                    WriteTag(tag, longBuffer);
                }

                if (attributes)
                {
                    writer.WriteEndArray();
                }
            }

            WriteFlags(link.Context.TraceFlags, link.Context.IsRemote);

            writer.WriteEndObject();
        }

        if (links)
        {
            writer!.WriteEndArray();
        }
    }

    /// <summary>
    /// Because &amp; binds tighter than |, the low byte of the trace flags is kept and bit 0x100 is
    /// always added.
    /// </summary>
    private static void WriteFlags(ActivityTraceFlags traceFlags, bool remote)
    {
        // SpanFlags values definition: https://github.com/open-telemetry/opentelemetry-proto/blob/622d3d6f44945b266436fb9224bed02122686ac2/opentelemetry/proto/trace/v1/trace.proto#L325
        // Sets the flags first 8 bits (Also called W3C trace flags)
        // And conditionally set 2 more bits indicating if it's remote or not.
        var flags = (uint)traceFlags & 0xFF | 0x_0000_0100;
        // Bit 0x200 marks a remote context. For example, sampled flags 0x01 give 257 (0x101) for a
        // local context and 769 (0x301) for a remote one.
        if (remote)
        {
            flags |= 0x_0000_0200;
        }

        writer!.WriteNumber(Keys.Flags, flags);
    }

    /// <summary>
    /// DateTime ticks count 100-nanosecond units, so appending two '0' digits to the tick count
    /// gives nanoseconds without any multiplication that could overflow a long.
    /// </summary>
    private static void WriteUnixNano(JsonEncodedText key, DateTime utc, in Span<byte> buffer)
    {
        // For example, one second after the epoch is 10,000,000 ticks, which is written as
        // "1000000000". A time before the epoch keeps its minus sign.
        Utf8Formatter.TryFormat((utc - DateTime.UnixEpoch).Ticks, buffer, out var written);
        // Writes the digit '0' twice right after the formatted ticks, which is why longBuffer has
        // 2 bytes to spare.
        buffer[written] = 0x30;
        buffer[written + 1] = 0x30;
        writer!.WriteString(key, buffer[..(written + 2)]);
    }

    /// <summary>
    /// IBufferWriter that hands the JSON writer space in buffer.Value starting at position. Each
    /// Advance copies the committed bytes straight to the stream, so the buffer holds one line at
    /// most.
    /// </summary>
    private class StreamWriter(ByteBuffer buffer, Stream stream) : IBufferWriter<byte>
    {
        private int position;
        public void Advance(int count)
        {
            // Copies the bytes just written at position to the stream, then moves position past
            // them. Later memory therefore starts after them, and a single line keeps growing into
            // the buffer until the next reset.
            stream.Write(buffer.Value, position, count);
            position += count;
        }

        public Memory<byte> GetMemory(int sizeHint)
        {
            // All space from position to the end of the array is returned, not just sizeHint
            // bytes, so the writer can fill more before asking again.
            if (position + sizeHint <= buffer.Value.Length)
            {
                return new Memory<byte>(buffer.Value, position, buffer.Value.Length - position);
            }

            // The buffer grows only by doubling. Starting from the default 750,000 bytes, the
            // largest size reachable under MaxBufferSize is 96,000,000 bytes; the next doubling,
            // 192,000,000, is over the limit.
            var newBufferSize = buffer.Value.Length * 2;
            while (position + sizeHint > newBufferSize && newBufferSize <= ByteBuffer.MaxBufferSize)
            {
                newBufferSize *= 2;
            }

            // Throws if no doubling at or below MaxBufferSize makes room for position plus
            // sizeHint, and the partial line is not finished.
            if (position + sizeHint > newBufferSize || newBufferSize > ByteBuffer.MaxBufferSize)
            {
                throw new InvalidOperationException("Exceeded maximum buffer size");
            }

            // Resize keeps the bytes already at the front of the array, so position stays valid in
            // the new array.
            buffer.Resize(newBufferSize);
            return new Memory<byte>(buffer.Value, position, buffer.Value.Length - position);
        }

        public Span<byte> GetSpan(int sizeHint)
        {
            return GetMemory(sizeHint).Span;
        }
    }
}

/*
 * Converts an application's observed status between JSON and ApplicationStatus. Read buffers the
 * whole object into a JsonDocument and reads each known property only when it has the expected
 * JSON kind. It hands the sync part to a SyncStatusConverter and the health, summary and resources
 * to the serializer with the same options. Write always emits sync, health, sourceTypes, summary
 * and resources, and reconciledAt only when it is set. A single "sourceType" read in therefore
 * goes back out as a one-element "sourceTypes" array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NodaTime.Text;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Converters;

/// <summary>
/// Reads the observed state. The reconcile time is an ISO instant; the source types come as a
/// "sourceTypes" array or, for a single source, as one "sourceType". Parts that are absent keep
/// the defaults of a new ApplicationStatus.
/// </summary>
public class ApplicationStatusConverter : JsonConverter<ApplicationStatus>
{
    /// <summary>
    /// SyncStatusConverter has no fields, so one shared instance serves every call.
    /// </summary>
    static readonly SyncStatusConverter SyncStatusConverter = new();

    public override ApplicationStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value and leaves the reader past it, as a converter must;
        // the document is disposed at the end of Read, after all values have been copied out.
        using var jsonDocument = JsonDocument.ParseValue(ref reader);
        var root = jsonDocument.RootElement;

        var status = new ApplicationStatus();

        if (root.TryGetProperty("reconciledAt", out var reconciledAtElement) && reconciledAtElement.ValueKind == JsonValueKind.String)
        {
            // A timestamp that does not parse leaves ReconciledAt at its default instead of
            // throwing.
            var parsed = InstantPattern.ExtendedIso.Parse(reconciledAtElement.GetString()!);
            if (parsed.Success)
                status.ReconciledAt = parsed.Value;
        }

        if (root.TryGetProperty("sync", out var syncElement) && syncElement.ValueKind == JsonValueKind.Object)
        {
            // The converter is called directly rather than through options, so it applies even
            // where no SyncStatus converter is registered; the raw text is re-encoded into a fresh
            // reader, and the first Read moves it onto the StartObject token that the converter's
            // ParseValue expects.
            var syncReader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(syncElement.GetRawText()));
            syncReader.Read();
            status.Sync = SyncStatusConverter.Read(ref syncReader, typeof(SyncStatus), options);
        }

        if (root.TryGetProperty("health", out var healthElement) && healthElement.ValueKind == JsonValueKind.Object)
            status.Health = healthElement.Deserialize<HealthStatus>(options) ?? new HealthStatus();

        // "sourceTypes" wins when both forms are present; a null entry becomes an empty string,
        // while a number or object entry makes GetString throw.
        if (root.TryGetProperty("sourceTypes", out var sourceTypesElement) && sourceTypesElement.ValueKind == JsonValueKind.Array)
            status.SourceTypes = sourceTypesElement.EnumerateArray().Select(t => t.GetString() ?? string.Empty).ToList();
        else if (root.TryGetProperty("sourceType", out var sourceTypeElement) && sourceTypeElement.ValueKind == JsonValueKind.String)
            status.SourceTypes = [sourceTypeElement.GetString()!];

        if (root.TryGetProperty("summary", out var summaryElement) && summaryElement.ValueKind == JsonValueKind.Object)
            status.Summary = summaryElement.Deserialize<StatusSummary>(options) ?? new StatusSummary();

        if (root.TryGetProperty("resources", out var resourcesElement) && resourcesElement.ValueKind == JsonValueKind.Array)
            status.Resources = resourcesElement.Deserialize<List<StatusResource>>(options) ?? new List<StatusResource>();

        return status;
    }

    public override void Write(Utf8JsonWriter writer, ApplicationStatus value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        // Skipped when unset, so reading the output back leaves ReconciledAt at its default.
        if (value.ReconciledAt != null)
            writer.WriteString("reconciledAt", InstantPattern.ExtendedIso.Format(value.ReconciledAt.Value));

        writer.WritePropertyName("sync");
        // Written through the same converter that Read uses, so the revision form chosen there
        // round-trips.
        SyncStatusConverter.Write(writer, value.Sync, options);

        writer.WritePropertyName("health");
        JsonSerializer.Serialize(writer, value.Health, options);

        writer.WritePropertyName("sourceTypes");
        JsonSerializer.Serialize(writer, value.SourceTypes, options);

        writer.WritePropertyName("summary");
        JsonSerializer.Serialize(writer, value.Summary, options);

        writer.WritePropertyName("resources");
        JsonSerializer.Serialize(writer, value.Resources, options);

        writer.WriteEndObject();
    }
}

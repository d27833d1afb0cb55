/*
 * Converts a sync status between JSON and SyncStatus. Read parses the whole object, picks up the
 * status ignoring case and takes the revisions from whichever form is present, preferring the
 * array. Write chooses the form by count: one revision goes out as "revision", several as
 * "revisions", and none as neither.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Octopus.Core.Model.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Converters;

/// <summary>
/// Reads the sync state and the synced revisions, given either as one "revision" (a single
/// source) or as a "revisions" array (one per source, in spec order). An unknown or missing status
/// reads as Unknown.
/// </summary>
public class SyncStatusConverter : JsonConverter<SyncStatus>
{
    public override SyncStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var jsonDocument = JsonDocument.ParseValue(ref reader);
        var root = jsonDocument.RootElement;

        var syncStatus = new SyncStatus();

        if (root.TryGetProperty("status", out var statusElement)
            && statusElement.ValueKind == JsonValueKind.String
            && Enum.TryParse<ArgoCDApplicationSyncStatus>(statusElement.GetString(), true, out var status))
        {
            syncStatus.Status = status;
        }

        if (root.TryGetProperty("revisions", out var revisionsElement) && revisionsElement.ValueKind == JsonValueKind.Array)
        {
            // A non-string entry keeps its raw JSON text (a null entry becomes the text null), so
            // the array keeps one element per source.
            syncStatus.Revisions = revisionsElement.EnumerateArray()
                .Select(r => r.ValueKind == JsonValueKind.String ? r.GetString()! : r.GetRawText())
                .ToArray();
        }
        else if (root.TryGetProperty("revision", out var revisionElement) && revisionElement.ValueKind == JsonValueKind.String)
        {
            syncStatus.Revisions = [revisionElement.GetString()!];
        }

        return syncStatus;
    }

    public override void Write(Utf8JsonWriter writer, SyncStatus value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Writes the enum name, which Read parses back ignoring case.
        writer.WriteString("status", value.Status.ToString());

        // Example: ["abc"] writes "revision":"abc", ["a","b"] writes a two-item "revisions" array,
        // and an empty array writes no revision property at all.
        if (value.Revisions.Length == 1)
        {
            writer.WriteString("revision", value.Revisions[0]);
        }
        else if (value.Revisions.Length > 1)
        {
            writer.WriteStartArray("revisions");
            foreach (var revision in value.Revisions)
                writer.WriteStringValue(revision);
            writer.WriteEndArray();
        }

        writer.WriteEndObject();
    }
}

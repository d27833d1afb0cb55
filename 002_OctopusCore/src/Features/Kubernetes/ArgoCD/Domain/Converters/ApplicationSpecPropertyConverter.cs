/*
 * Reads and writes an Argo CD application spec as JSON, keeping only destination, project and the
 * sources. Sources may arrive as a single "source" object or a "sources" array, and either way
 * they end up in the Sources list. Any other spec properties are dropped on read and never written
 * back.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Converters;

public class ApplicationSpecPropertyConverter : JsonConverter<ApplicationSpec>
{
    public override ApplicationSpec Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Parsing the whole value into a document lets properties be looked up by name in any
        // order, and it leaves the reader past the value, as a converter must.
        using var jsonDocument = JsonDocument.ParseValue(ref reader);
        var root = jsonDocument.RootElement;

        var spec = new ApplicationSpec();

        if (root.TryGetProperty("destination", out var destinationElement))
        {
            // A JSON null destination deserializes to null and leaves the spec's initial
            // Destination in place.
            var destination = destinationElement.Deserialize<Destination>(options);
            if (destination != null)
                spec.Destination = destination;
        }

        // A project that is not a string, such as null, is skipped rather than read.
        if (root.TryGetProperty("project", out var projectElement) && projectElement.ValueKind == JsonValueKind.String)
            spec.Project = projectElement.GetString()!;

        // "sources" wins when both are present, as it is the multi-source form.
        if (root.TryGetProperty("sources", out var sourcesElement) && sourcesElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var sourceElement in sourcesElement.EnumerateArray())
            {
                // Null items in the array are dropped, so Sources holds only real sources.
                var source = sourceElement.Deserialize<ApplicationSource>(options);
                if (source != null)
                    spec.Sources.Add(source);
            }
        }
        else if (root.TryGetProperty("source", out var sourceElement) && sourceElement.ValueKind == JsonValueKind.Object)
        {
            var source = sourceElement.Deserialize<ApplicationSource>(options);
            if (source != null)
                spec.Sources.Add(source);
        }

        return spec;
    }

    /// <summary>
    /// One source is written as "source" and several as "sources", so a spec read in comes back
    /// out in the form the controller uses for its source count.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ApplicationSpec value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WritePropertyName("destination");
        JsonSerializer.Serialize(writer, value.Destination, options);

        writer.WriteString("project", value.Project);

        // With no sources, neither property is written.
        if (value.Sources.Count == 1)
        {
            writer.WritePropertyName("source");
            JsonSerializer.Serialize(writer, value.Sources[0], options);
        }
        else if (value.Sources.Count > 1)
        {
            writer.WritePropertyName("sources");
            JsonSerializer.Serialize(writer, value.Sources, options);
        }

        writer.WriteEndObject();
    }
}

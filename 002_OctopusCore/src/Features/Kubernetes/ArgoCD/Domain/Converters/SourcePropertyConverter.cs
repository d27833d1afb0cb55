/*
 * Custom JSON conversion for an ArgoCD application spec, covering its destination, project and
 * sources. Reading parses the whole object, copies destination and project when present, and fills
 * Sources from either a "sources" array or a single "source" object. The concrete type of each
 * source is picked by which keys it has. Writing reverses this, emitting one source as a single
 * object and several as an array.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain.Converters;

public class SourcePropertyConverter : JsonConverter<ApplicationSpec>
{
    public override ApplicationSpec Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Loads the whole spec object so properties can be looked up by name in any order; the
        // document is disposed when Read returns.
        using var jsonDocument = JsonDocument.ParseValue(ref reader);
        var root = jsonDocument.RootElement;

        var spec = new ApplicationSpec();

        // Deserialize destination
        if (root.TryGetProperty("destination", out var destElement))
        {
            // The element is serialized again with the same options; a JSON null result leaves the
            // spec's existing Destination unchanged.
            var destination = JsonSerializer.Deserialize<Destination>(destElement.GetRawText(), options);
            if (destination != null)
            {
                spec.Destination = destination;
            }
        }

        // Handle project
        if (root.TryGetProperty("project", out var projectElement))
        {
            var project = projectElement.GetString();
            if (project != null)
            {
                spec.Project = project;
            }
        }

        // Handle sources (can be a single source or an array of sources)
        if (root.TryGetProperty("sources", out var sourcesElement))
        {
            // "sources" wins when both keys are present; EnumerateArray throws if the value is not
            // an array.
            foreach (var sourceElement in sourcesElement.EnumerateArray())
            {
                var source = DeserializeSource(sourceElement, options);
                if (source != null)
                {
                    spec.Sources.Add(source);
                }
            }
        }
        else if (root.TryGetProperty("source", out var singleSourceElement))
        {
            var source = DeserializeSource(singleSourceElement, options);
            if (source != null)
            {
                spec.Sources.Add(source);
            }
        }

        return spec;
    }

    /// <summary>
    /// The order of the checks matters. An element with "helm" becomes a HelmSource even if it also
    /// has "ref", one with only "ref" becomes a ReferenceSource, and anything else becomes a
    /// BasicSource.
    /// </summary>
    private static SourceBase? DeserializeSource(JsonElement sourceElement, JsonSerializerOptions options)
    {
        if (sourceElement.TryGetProperty("helm", out _))
        {
            return JsonSerializer.Deserialize<HelmSource>(sourceElement.GetRawText(), options);
        }

        if (sourceElement.TryGetProperty("ref", out _))
        {
            // This element is unique to referenced sources
            return JsonSerializer.Deserialize<ReferenceSource>(sourceElement.GetRawText(), options);
        }
        
        return JsonSerializer.Deserialize<BasicSource>(sourceElement.GetRawText(), options);
    }

    public override void Write(Utf8JsonWriter writer, ApplicationSpec value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WritePropertyName("destination");
        JsonSerializer.Serialize(writer, value.Destination, options);

        writer.WritePropertyName("project");
        writer.WriteStringValue(value.Project);

        // If there are multiple sources, write them as an array
        if (value.Sources.Count > 0)
        {
            // With no sources neither key is written. One source goes out as a single "source"
            // object, matching Read's single-source branch, and two or more go out as the
            // "sources" array.
            if (value.Sources.Count == 1)
            {
                writer.WritePropertyName("source");
                // The runtime type is passed so that subclass properties are written, not only
                // those declared on SourceBase.
                JsonSerializer.Serialize(writer, value.Sources[0], value.Sources[0].GetType(), options);
            }
            else
            {
                writer.WritePropertyName("sources");
                writer.WriteStartArray();
                foreach (var source in value.Sources)
                {
                    JsonSerializer.Serialize(writer, source, source.GetType(), options);
                }
                writer.WriteEndArray();
            }
        }
        
        writer.WriteEndObject();
    }
}

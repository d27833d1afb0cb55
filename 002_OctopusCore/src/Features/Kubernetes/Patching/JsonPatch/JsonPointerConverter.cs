using System.Text.Json;
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.Patching.JsonPatch;

/// <summary>
/// Provides a way to convert a JSON value to a JSON Pointer.
/// </summary>
public class JsonPointerConverter : JsonConverter<JsonPointer>
{
    /// <summary>
    /// Reads and converts the JSON to a JsonPointer.
    /// </summary>
    /// <param name="reader">The <see cref="Utf8JsonReader"/> to read from.</param>
    /// <param name="typeToConvert">The type to convert to, which should be JsonPointer.</param>
    /// <param name="options">An object that specifies serialization options to use.</param>
    /// <returns>A JsonPointer value that represents the JSON value, if present in the input; otherwise, an empty JsonPointer.</returns>
    public override JsonPointer Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Reading through the serializer means a JSON null comes back as null, and a non-string
        // token throws JsonException.
        var path = JsonSerializer.Deserialize<string>(ref reader, options);
        // A JSON null yields default(JsonPointer), whose Tokens is null. That is not the same as
        // the empty pointer that "" produces.
        return path == null ? default : new JsonPointer(path);
    }

    /// <summary>
    /// This converter is read-only, writing is not supported.
    /// </summary>
    /// <param name="writer">The <see cref="Utf8JsonWriter"/> to write to.</param>
    /// <param name="value">The value to convert.</param>
    /// <param name="options">An object that specifies serialization options to use.</param>
    public override void Write(
        Utf8JsonWriter writer,
        JsonPointer value,
        JsonSerializerOptions options)
    {
        // We only need to read Json Pointers at this point, not write them
        throw new NotImplementedException("We only need to read Json Pointers at this point, not write them");
    }
}

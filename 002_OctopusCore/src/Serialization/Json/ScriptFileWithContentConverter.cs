/*
 * Writes ScriptFileWithContent as a JSON object with Name and base64 Content, and reads that same
 * shape back. This keeps the byte content as text in JSON. A null value is written as JSON null
 * and read back as null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;

namespace Octopus.Core.Serialization.Json;

public class ScriptFileWithContentConverter : JsonConverter
{
    public override bool CanConvert(Type type)
    {
        // Only the exact type matches; derived types are not handled here.
        return type == typeof(ScriptFileWithContent);
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        var scriptFileWithContent = (ScriptFileWithContent)value;

        writer.WriteStartObject();

        writer.WritePropertyName("Name");
        writer.WriteValue(scriptFileWithContent.Name);
        writer.WritePropertyName("Content");
        // For example, the bytes 0x68 0x69 are written as "aGk=".
        writer.WriteValue(Convert.ToBase64String(scriptFileWithContent.Content));

        writer.WriteEndObject();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        // Any token other than null or an object start, such as a bare string, is rejected.
        if (reader.TokenType != JsonToken.StartObject)
        {
            throw new JsonSerializationException($"Expected token type {JsonToken.StartObject} but found {reader.TokenType} when parsing {nameof(ScriptFileWithContent)}.");
        }

        // Load reads the whole object, leaving the reader just past it.
        var jsonObject = JObject.Load(reader);
        var name = jsonObject.Value<string>("Name");

        // A missing or null Name raises a DomainException that includes the JSON received.
        if (name is null)
        {
            throw new DomainException($"Unable to parse {nameof(ScriptFileWithContent)}. Name property was missing or null. Received JSON: {jsonObject}");
        }

        var contentInB64 = jsonObject.Value<string?>("Content");

        if (contentInB64 is null)
        {
            throw new DomainException($"Unable to parse {nameof(ScriptFileWithContent)}. Content property was missing or null. Received JSON: {jsonObject}");
        }

        // Content that is not valid base64 makes Convert throw a FormatException.
        var content = Convert.FromBase64String(contentInB64);

        return ScriptFileWithContent.Create(name, content);
    }
}

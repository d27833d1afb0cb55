/*
 * Serializes a read-only array as a plain JSON array and reads either that form or an older object
 * wrapper shaped like {"$type": ..., "$values": [...]}. Writing never emits the wrapper, so a
 * document read in the old form is saved in the plain form.
 */
using System;
using Newtonsoft.Json;
using Octopus.Data.Model;
#nullable enable

namespace Octopus.Core.Model
{
    public class ReadOnlyArrayLegacyTypeValuesJsonConverter<T> : JsonConverter<ReadOnlyArray<T>>
    {
        public override void WriteJson(JsonWriter writer, ReadOnlyArray<T>? value, JsonSerializer serializer)
        {
            // A null array is written as [] rather than as null.
            writer.WriteStartArray();
            if (value != null)
            {
                foreach (var item in value)
                {
                    serializer.Serialize(writer, item);
                }
            }
            writer.WriteEndArray();
        }

        public override ReadOnlyArray<T>? ReadJson(JsonReader reader, Type objectType, ReadOnlyArray<T>? existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            // Any other starting token, such as null, reads as null.
            switch (reader.TokenType)
            {
                case JsonToken.StartArray:
                    var deserializedArray = serializer.Deserialize<T[]>(reader);
                    if (deserializedArray == null)
                        return null;

                    return ReadOnlyArray<T>.CreateWithBackingStore(deserializedArray);

                case JsonToken.StartObject:
                    T[]? arrayContent = null;
                    // Walks the wrapper's properties in any order until its closing brace. Running
                    // out of input before then returns null.
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.EndObject)
                            break;

                        if (reader is { TokenType: JsonToken.PropertyName, Value: "$type" })
                        {
                            if (!reader.Read())
                                return null;
                            // The type name is only checked to be a string and is otherwise
                            // ignored, because T already fixes the element type.
                            if (reader.TokenType == JsonToken.String)
                                continue;
                            throw new JsonException("Malformed JSON; could not determine type of array");
                        }

                        if (reader is { TokenType: JsonToken.PropertyName, Value: "$values" })
                        {
                            if (!reader.Read())
                                return null;
                            if (reader.TokenType != JsonToken.StartArray)
                                throw new JsonException("Malformed JSON; $values did not contain StartArray");
                            // If $values appears more than once, the last array read wins.
                            arrayContent = serializer.Deserialize<T[]>(reader);
                            continue;
                        }

                        throw new JsonException("Malformed JSON; object contained contents other than $type or $values properties");
                    }

                    // A wrapper without $values, or whose array deserializes to null, reads as
                    // null rather than as an empty array.
                    if (arrayContent == null)
                        return null;

                    return ReadOnlyArray<T>.CreateWithBackingStore(arrayContent);
            }

            return null;
        }
    }
}

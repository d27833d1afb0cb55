/*
 * Reads and writes JSON arrays of nullable strings on Newtonsoft readers and writers. Reading is
 * lazy: the reader must be on the array's start token, or on a null token, when enumeration
 * begins, and each element is read only as the sequence is consumed.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace Octopus.Core.RelationalStorage.Converters
{
    static class JsonExtensionMethods
    {
        public static IEnumerable<string?> ReadStringArray(this JsonReader reader)
        {
            // A JSON null gives an empty sequence rather than null.
            if (reader.TokenType == JsonToken.Null)
            {
                yield break;
            }

            if (reader.TokenType != JsonToken.StartArray)
            {
                throw new JsonSerializationException($"Expected an array but received {reader.TokenType}");
            }

            while (true)
            {
                // ReadAsString advances one token and returns its text; a null result means the
                // new token has to be inspected below.
                var s = reader.ReadAsString();
                if (s != null)
                {
                    yield return s;
                    continue;
                }

                switch (reader.TokenType)
                {
                    // None means the input ended before the closing bracket.
                    case JsonToken.None:
                        throw new JsonSerializationException("Unexpected end of input while reading an array");
                    case JsonToken.EndArray:
                        yield break;
                    case JsonToken.String:
                    // A null element is yielded as null, so the element count and positions are
                    // kept.
                    case JsonToken.Null:
                        yield return null;
                        break;
                    default:
                        throw new System.Exception($"Unexpected token in ReferenceCollection {reader.TokenType}");
                }
            }
        }

        /// <summary>
        /// Writes every value as one array element, and null entries become JSON null through
        /// WriteValue(string).
        /// </summary>
        public static void WriteStringArray(this JsonWriter writer, IEnumerable<string?> values)
        {
            writer.WriteStartArray();
            values.ForEach(writer.WriteValue);
            writer.WriteEndArray();
        }
    }
}

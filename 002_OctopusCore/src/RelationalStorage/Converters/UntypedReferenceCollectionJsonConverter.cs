/*
 * Json.NET converter that writes a ReferenceCollection as a JSON array of strings and reads such
 * an array back into one.
 */
using System;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class UntypedReferenceCollectionJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ReferenceCollection);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is ReferenceCollection collection)
            {
                writer.WriteStringArray(collection);
            }
            else if (value == null)
            {
                // A null value throws rather than being written as JSON null, while any other
                // non-ReferenceCollection value is written as an empty array.
                throw new ArgumentNullException(nameof(value));
            }
            else
            {
                writer.WriteStartArray();
                writer.WriteEndArray();
            }
        }

        public override object ReadJson(JsonReader reader,
                                        Type objectType,
                                        object? existingValue,
                                        JsonSerializer serializer)
        {
            var array = reader.ReadStringArray();
            // When populating an existing instance, it is cleared and refilled, so the same object
            // comes back holding only the strings just read.
            if (existingValue is ReferenceCollection rc)
            {
                rc.Clear();
                rc.UnionWith(array);
                return rc;
            }

            return new ReferenceCollection(array);
        }
    }
}

/*
 * Reads and writes ReferenceCollection<T> values as JSON arrays, with one strategy per element
 * kind: plain strings, TinyType<string> wrappers, and any other element type handed to the
 * serializer. The abstract base implements the untyped IReferenceCollectionConverter by casting
 * and delegating to typed abstract overloads, so a caller holding only object values can pick a
 * converter once and reuse it. When a reader is given an existing collection it refills that
 * collection in place; when none is given it builds a new one.
 */
using System;
using System.Collections.Concurrent;
using Autofac;
using Newtonsoft.Json;
using Octopus.Core.Serialization;
using Octopus.Core.RelationalStorage.Converters;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using System.Linq;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Octopus.Core.Features.Converters
{
    interface IReferenceCollectionConverter
    {
        object Read(JsonReader reader, object existingValue, JsonSerializer serializer);
        void Write(JsonWriter writer, object referenceCollection, JsonSerializer serializer);
    }

    /// <summary>
    /// Bridges the untyped interface to the typed overloads, so subclasses implement only the two
    /// typed abstract methods.
    /// </summary>
    internal abstract class ReferenceCollectionConverter<T> : IReferenceCollectionConverter, IReferenceCollectionConverter<T>
    {
        public abstract ReferenceCollection<T> Read(JsonReader reader, ReferenceCollection<T> existingValue, JsonSerializer serializer);
        public abstract void Write(JsonWriter writer, ReferenceCollection<T> referenceCollection, JsonSerializer serializer);

        public object Read(JsonReader reader, object existingValue, JsonSerializer serializer)
        {
            // A value that is not a ReferenceCollection<T> becomes null through the as cast, so
            // subclasses treat it as having no existing collection and create a fresh one.
            return Read(reader, existingValue as ReferenceCollection<T>, serializer);
        }

        public void Write(JsonWriter writer, object referenceCollection, JsonSerializer serializer)
        {
            if (referenceCollection is ReferenceCollection<T> collection)
            {
                Write(writer, collection, serializer);
                return;
            }

            // Anything that is not a ReferenceCollection<T>, null included, is written as an empty
            // array [] instead of raising an error.
            writer.WriteStartArray();           
            writer.WriteEndArray();
        }
    }

    class ReferenceCollectionStringConverter : ReferenceCollectionConverter<string>
    {
        public override ReferenceCollection<string> Read(JsonReader reader, ReferenceCollection<string> existingValue, JsonSerializer serializer)
        {
            var items = reader.ReadStringArray();
            if (existingValue == null)
                return new ReferenceCollection<string>(items);
            // Clearing before the union makes the result hold exactly the JSON items; without it,
            // entries from the earlier value would survive alongside them.
            existingValue.Clear();
            existingValue.UnionWith(items);
            return existingValue;
        }

        public override void Write(JsonWriter writer, ReferenceCollection<string> referenceCollection, JsonSerializer serializer)
        {
            writer.WriteStringArray(referenceCollection);
        }
    }

    internal class ReferenceCollectionGenericConverter<T> : ReferenceCollectionConverter<T>
    {
        public override ReferenceCollection<T> Read(JsonReader reader, ReferenceCollection<T> existingValue, JsonSerializer serializer)
        {
            // Clearing comes first, so a JSON null such as "Tags": null returns the same existing
            // object, now empty, instead of keeping its old contents.
            existingValue?.Clear();

            if (reader.TokenType == JsonToken.Null)
                return existingValue ?? new ReferenceCollection<T>();

            if (reader.TokenType != JsonToken.StartArray)
            {
                throw new JsonSerializationException($"Expected an array but received {reader.TokenType}");
            }
            
            // Elements go through the serializer so that any converters registered for T apply; a
            // null result becomes an empty list.
            var items = serializer.Deserialize<System.Collections.Generic.List<T>>(reader) ?? [];
            
            if (existingValue is null)
            {
                return new ReferenceCollection<T>(items);
            }
            
            existingValue.UnionWith(items);

            return existingValue;
        }

        public override void Write(JsonWriter writer, ReferenceCollection<T> referenceCollection, JsonSerializer serializer)
        {
            if (referenceCollection == null)
                throw new ArgumentNullException(nameof(referenceCollection));

            writer.WriteStartArray();
            foreach (var item in referenceCollection)
            {
                // Each element is passed to serializer.Serialize so that T's own converters shape
                // its output.
                serializer.Serialize(writer, item);
            }

            writer.WriteEndArray();
        }
    }

    class ReferenceCollectionTinyTypeConverter<T> : ReferenceCollectionConverter<T>
        where T : TinyType<string>
    {
        public override ReferenceCollection<T> Read(JsonReader reader, ReferenceCollection<T> existingValue, JsonSerializer serializer)
        {
            // Null array entries stay null instead of being wrapped; every other string becomes a
            // T through TinyType<string>.Create.
            var items = reader.ReadStringArray().Select(x => x == null ? null! : TinyType<string>.Create<T>(x));
            if (existingValue == null)
                return new ReferenceCollection<T>(items);
            existingValue.Clear();
            existingValue.UnionWith(items);
            return existingValue;
        }
        public override void Write(JsonWriter writer, ReferenceCollection<T> referenceCollection, JsonSerializer serializer)
        {
            // Writes only the wrapped strings, so a tiny-type collection is stored as a plain
            // string array; null elements are passed on as null.
            writer.WriteStringArray(referenceCollection.Select(x => x?.Value));
        }
    }
}

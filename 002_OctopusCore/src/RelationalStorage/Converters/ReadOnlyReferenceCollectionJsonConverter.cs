/*
 * Serializes ReadOnlyReferenceCollection and its generic form as JSON arrays with Newtonsoft.Json.
 * CanConvert admits only the non-generic type and closed ReadOnlyReferenceCollection<T> types.
 * ReadJson and WriteJson then fetch a strategy from GetConverter, which builds one strategy per
 * type on first use and caches it in a static dictionary. The non-generic collection is handled as
 * strings, TinyType<string> element types as their wrapped strings, and any other element type
 * through the serializer. Reading always builds a new collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.RelationalStorage.Converters;

public class ReadOnlyReferenceCollectionJsonConverter : Newtonsoft.Json.JsonConverter
{
    /// <summary>
    /// Keyed by the Type itself and shared across all instances; only convertible types are stored,
    /// because GetConverter throws for all others.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IConverter> Converters = new();

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // Null is written as [], so the stored value is always an array.
        if (value == null)
        {
            writer.WriteStartArray();
            writer.WriteEndArray();
            return;
        }

        var valueType = value.GetType();
        var converter = GetConverter(valueType);
        converter.Write(writer, value, serializer);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // The collection cannot be filled in place, so a caller that supplies an existing instance
        // gets a NotSupportedException.
        if (existingValue != null)
            throw new NotSupportedException("Object re-use when deserializing is not supported for ReadOnlyReferenceCollection");

        var converter = GetConverter(objectType);
        return converter.Read(reader, serializer);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this accepts either the non-generic type or a
    /// ReadOnlyReferenceCollection&lt;T&gt; with no open parameters; the open form
    /// ReadOnlyReferenceCollection&lt;&gt; is rejected.
    /// </summary>
    public override bool CanConvert(Type objectType) =>
        objectType == typeof(ReadOnlyReferenceCollection)
        || objectType.IsGenericType
        && objectType.GetGenericTypeDefinition() == typeof(ReadOnlyReferenceCollection<>)
        && !objectType.ContainsGenericParameters;
    
    private static IConverter GetConverter(Type objectType)
    {
        return Converters.GetOrAdd(objectType, t =>
            {
                if (t == typeof(ReadOnlyReferenceCollection))
                {
                    // A single shared instance is enough because the strings converter keeps no
                    // state.
                    return ReadOnlyReferenceCollectionOfStringsConverter.Instance;
                }

                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ReadOnlyReferenceCollection<>))
                {
                    var genericArgument = t.GetGenericArguments().Single();
                    if (genericArgument.IsAssignableTo(typeof(TinyType<string>)))
                    {
                        // MakeGenericType closes the converter over the element type, so an
                        // element type X deriving from TinyType<string> yields a
                        // ReadOnlyReferenceCollectionOfStringTinyTypesConverter<X>.
                        return (IConverter)Activator.CreateInstance(typeof(ReadOnlyReferenceCollectionOfStringTinyTypesConverter<>).MakeGenericType(genericArgument))!;
                    }

                    return (IConverter)Activator.CreateInstance(typeof(ReadOnlyReferenceCollectionOfGenericConverter<>).MakeGenericType(genericArgument))!;
                }

                // Reached only when ReadJson or WriteJson is called for a type CanConvert
                // rejected; the exception propagates out of GetOrAdd and nothing is cached.
                throw new NotSupportedException("ReadOnlyReferenceCollectionJsonConverter.GetConverter called for a type where CanConvert was not true");
            }
        );
    }

    /// <summary>
    /// An untyped read/write pair, so the cache can hold converters for any element type behind one
    /// interface.
    /// </summary>
    interface IConverter
    {
        object Read(JsonReader reader, JsonSerializer serializer);
        void Write(JsonWriter writer, object value, JsonSerializer serializer);
    }

    class ReadOnlyReferenceCollectionOfStringsConverter : IConverter
    {
        public static ReadOnlyReferenceCollectionOfStringsConverter Instance { get; } = new ReadOnlyReferenceCollectionOfStringsConverter();

        public object Read(JsonReader reader, JsonSerializer serializer)
        {
            if(reader.TokenType == JsonToken.Null)
                return new ReadOnlyReferenceCollection();
            
            if(reader.TokenType != JsonToken.StartArray)
            {
                throw new JsonSerializationException($"Expected an array but received {reader.TokenType}");
            }

            // Reading into a HashSet drops duplicates, so ["b","a","b"] becomes {b, a}; the set is
            // then handed to the collection with sortReferences: true.
            var deserialized = serializer.Deserialize<HashSet<string>>(reader);

            return new ReadOnlyReferenceCollection(deserialized ?? new HashSet<string>(), sortReferences: true);
        }

        public void Write(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var item in (value as ReadOnlyReferenceCollection)!)
            {
                writer.WriteValue(item);
            }
            writer.WriteEndArray();
        }
    }

    class ReadOnlyReferenceCollectionOfGenericConverter<T> : IConverter
    {
        public object Read(JsonReader reader, JsonSerializer serializer)
        {
            if(reader.TokenType == JsonToken.Null)
                return new ReadOnlyReferenceCollection<T>();

            if(reader.TokenType != JsonToken.StartArray)
            {
                throw new JsonSerializationException($"Expected an array but received {reader.TokenType}");
            }

            // Elements are read into an array, so no duplicates are dropped at this step, and T's
            // own converters apply through the serializer.
            var deserialized = serializer.Deserialize<T[]>(reader);
            
            return new ReadOnlyReferenceCollection<T>((deserialized ?? []));
        }

        public void Write(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var item in ((value as ReadOnlyReferenceCollection<T>)!))
            {
                serializer.Serialize(writer, item);
            }
            writer.WriteEndArray();
        }
    }
    
    class ReadOnlyReferenceCollectionOfStringTinyTypesConverter<TTinyType> : IConverter
        where TTinyType : TinyType<string>
    {
        public object Read(JsonReader reader, JsonSerializer serializer)
        {
            var deserialized = reader.ReadStringArray();
            // Null entries stay null; every other string is wrapped as a TTinyType through
            // TinyType<string>.Create.
            return new ReadOnlyReferenceCollection<TTinyType>(deserialized.Select(x => x == null ? null! : TinyType<string>.Create<TTinyType>(x)));
        }

        public void Write(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var item in (value as ReadOnlyReferenceCollection<TTinyType>)!)
            {
                // Writes the wrapped string, or null for a null element, so the JSON matches the
                // plain string form.
                writer.WriteValue(item?.Value);
            }
            writer.WriteEndArray();
        }
    }
}

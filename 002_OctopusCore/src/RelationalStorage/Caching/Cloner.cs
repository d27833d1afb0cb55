/*
 * Makes deep copies: an item implementing IDeepCloneable copies itself, and anything else
 * round-trips through BSON with a Json.NET serializer that reads private members and uses the
 * storage serializer settings. Normalized Entity Framework document types are refused before any
 * round trip. CloneToJObject serializes to JSON text and parses it as a JObject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Persistence;
using Octopus.Core.Security.MasterKey;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class Cloner : ICloner
    {
        readonly JsonSerializer serializer;

        /// <summary>
        /// The initializer must run before JsonSerializer.Create, because the one serializer built
        /// here is reused by every call.
        /// </summary>
        public Cloner(IRelationalStorageSerializerSettingsInitializer serializerInitializer)
        {
            Settings = new JsonSerializerSettings
            {
                ContractResolver = new PrivateMemberContractResolver()
            };
            serializerInitializer.Initialize(Settings, new NoEncryption());
            serializer = JsonSerializer.Create(Settings);
        }

        public JsonSerializerSettings Settings { get; }

        public T Clone<T>(T item)
        {
            if (item is IDeepCloneable<T> deepCloneable)
            {
                return deepCloneable.DeepClone();
            }

            EnsureTypeIsNotEntityFrameworkDocumentType<T>();

            using var stream = new MemoryStream();
            using var writer = new BsonDataWriter(stream);
            serializer.Serialize(writer, item);

            // Writing leaves the stream at its end, so it is rewound before reading.
            stream.Seek(0, SeekOrigin.Begin);
            using var reader = new BsonDataReader(stream);
            return serializer.Deserialize<T>(reader);
        }

        public JObject CloneToJObject<T>(T unclonedItem)
        {
            var jsonText = new StringWriter(new StringBuilder(256), CultureInfo.InvariantCulture);

            using (var writer = new JsonTextWriter(jsonText))
            {
                writer.Formatting = serializer.Formatting;
                serializer.Serialize(writer, unclonedItem, typeof(T));
            }

            // JObject.Parse needs an object at the root, so a T that serializes to an array or a
            // plain value throws here.
            return JObject.Parse(jsonText.ToString());
        }

        public IReadOnlyList<T> CloneTable<T>(IReadOnlyList<T> items)
        {
            // IReadOnlyList is covariant, so a List<Foo> matches when Foo is a reference type
            // implementing IDeepCloneable<Foo>.
            if (items is IReadOnlyList<IDeepCloneable<T>> deepCloneable)
            {
                return deepCloneable.Select(x => x.DeepClone()).ToList().AsReadOnly();
            }

            EnsureTypeIsNotEntityFrameworkDocumentType<T>();

            using var stream = new MemoryStream();
            using var writer = new BsonDataWriter(stream);
            serializer.Serialize(writer, items);
            stream.Seek(0, SeekOrigin.Begin);

            // BSON writes the root as a document, so the reader is told to read it back as an
            // array.
            using var reader = new BsonDataReader(stream)
            {
                ReadRootValueAsArray = true
            };
            return serializer.Deserialize<IReadOnlyList<T>>(reader);
        }

        void EnsureTypeIsNotEntityFrameworkDocumentType<T>()
        {
            if (typeof(T).IsNormalizedEntityFrameworkDocumentType())
            {
                throw new NotSupportedException($"Cloning an instance of {typeof(T)} is not supported, normalized Entity Framework entities are not cloneable via this mechanism");
            }
        }
    }
}

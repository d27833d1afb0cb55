/*
 * Chooses and caches a per-type strategy for serializing ReferenceCollection types with
 * Newtonsoft.Json. CanConvert, ReadJson and WriteJson all go through GetConverter, which maps a
 * runtime type to one of the ReferenceCollectionConverter implementations. The first lookup of a
 * type builds the strategy, and later lookups reuse it from a static dictionary shared by every
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Autofac;
using NuGet.Versioning;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Converters
{
    public class ReferenceCollectionJsonConverter : Newtonsoft.Json.JsonConverter
    {
        /// <summary>
        /// Keyed by the type's full name; a null entry records that the type is not convertible, so
        /// that check is not repeated.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IReferenceCollectionConverter?> Converters
            = new ConcurrentDictionary<string, IReferenceCollectionConverter?>();

        public override bool CanConvert(Type objectType)
        {
            return objectType.IsGenericType && GetConverter(objectType) != null;
        }

        private IReferenceCollectionConverter? GetConverter(Type objectType)
        {
            return Converters.GetOrAdd(objectType.FullName!, delegate
            {
                // Tested before the generic case, so types assignable to
                // ReferenceCollection<string> get the dedicated string converter instead of the
                // generic one.
                if (objectType.IsAssignableTo<ReferenceCollection<string>>())
                    return new ReferenceCollectionStringConverter();

                if (!objectType.IsClosedTypeOf(typeof(ReferenceCollection<>)))
                    return null;

                var t = objectType.GenericTypeArguments.Single();
                if (t.IsAssignableTo<TinyType<string>>())
                    return (IReferenceCollectionConverter?)Activator.CreateInstance(typeof(ReferenceCollectionTinyTypeConverter<>).MakeGenericType(t));

                return (IReferenceCollectionConverter?)Activator.CreateInstance(typeof(ReferenceCollectionGenericConverter<>).MakeGenericType(t));
            });
        }

        public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var converter = GetConverter(objectType);
            if (converter == null)
                throw new Exception("Cannot deserialize " + objectType.FullName);

            return converter.Read(reader, existingValue, serializer);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value != null)
            {
                var objectType = value.GetType();
                var converter = GetConverter(objectType);
                if (converter == null)
                    throw new Exception("Cannot serialize " + objectType.FullName);
                converter.Write(writer, value, serializer);
            }
            else
            {
                // A null value is written as [], so readers of the JSON always find an array.
                writer.WriteStartArray();
                writer.WriteEndArray();
            }
        }
    }
}

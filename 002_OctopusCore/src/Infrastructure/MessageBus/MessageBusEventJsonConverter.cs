/*
 * Serializes message bus events to JSON objects that carry a PayloadType discriminator next to
 * their public readable properties, and rebuilds them by looking that discriminator up in
 * AppDomainScanner.MessageBusEventTypes. WriteJson and ReadJson each reflect over a concrete type
 * once and keep the resulting property list in a per-type cache, so later calls for the same type
 * reuse it. Reading first picks a constructor and fills its parameters from JSON values whose
 * names match case-insensitively. It then invokes that constructor and assigns each writable
 * property that has a JSON value of the same name. Older payloads without PayloadType are accepted
 * through their $type value instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public class MessageBusEventJsonConverter : JsonConverter
    {
        /// <summary>
        /// Name of the discriminator property; a readable property with this name is skipped on
        /// write so the discriminator is not emitted twice.
        /// </summary>
        const string TypeDesignatingPropertyName = "PayloadType";

        /// <summary>
        /// Per-type list of the properties WriteJson emits, filled lazily by GetReadableProperties
        /// on the first write of each type.
        /// </summary>
        readonly ConcurrentDictionary<TypeInfo, IReadOnlyList<PropertyInfo>> unmappedReadablePropertiesCache =
            new();

        /// <summary>
        /// Per-type list of the properties ReadJson assigns after construction, filled lazily by
        /// GetWritableProperties on the first read of each type.
        /// </summary>
        readonly ConcurrentDictionary<TypeInfo, IReadOnlyList<PropertyInfo>> writeablePropertiesCache = new();

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartObject();

            var valueType = value.GetType().GetTypeInfo();

            // Always write the type descriminator property to help inform the corresponding `ReadJson` of the CLR type
            // This means we can reconstruct the underlying <class>Event (which uses inheritance) correctly from an IEvent top-level discriminator.
            writer.WritePropertyName(TypeDesignatingPropertyName);
            serializer.Serialize(writer, valueType.FriendlyName());

            var propertiesToWrite =
                unmappedReadablePropertiesCache.GetOrAdd(valueType, GetReadableProperties);

            foreach (var property in propertiesToWrite)
            {
                writer.WritePropertyName(property.Name);
                // Each value goes back through the serializer, so nested objects follow its
                // settings and any converters registered with it.
                serializer.Serialize(writer, GetPropertyValue(property, value));
            }

            writer.WriteEndObject();
        }

        static IReadOnlyList<PropertyInfo> GetReadableProperties(TypeInfo documentType)
        {
            // Only public instance getters are kept, minus the discriminator name and anything
            // marked JsonIgnore.
            return documentType
                .GetProperties(BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.Instance)
                .Where(p => p.Name != TypeDesignatingPropertyName && p.CanRead &&
                            p.GetCustomAttribute(typeof(JsonIgnoreAttribute)) == null)
                .ToArray();
        }

        /// <summary>
        /// Throws when the name has no entry, so an unknown discriminator fails the whole read
        /// instead of producing a partially built object.
        /// </summary>
        static TypeInfo GetTypeInfoFromDerivedType(string derivedType)
        {
            // For backwards compatibility, `PayloadType` _or_ `$type` are both supported by this converter
            if (!AppDomainScanner.MessageBusEventTypes.TryGetValue(derivedType, out var result))
                throw new Exception($"Unable to determine type to deserialize. {TypeDesignatingPropertyName} `{derivedType}` does not map to a known type");

            return result.GetTypeInfo();
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object? existingValue,
            JsonSerializer serializer)
        {
            // A JSON null yields null without loading the object or consulting the type lookup.
            if (reader.TokenType == JsonToken.Null)
                return null!;

            var jo = JObject.Load(reader);

            var derivedType = jo.GetValue(TypeDesignatingPropertyName);
            if (derivedType == null)
            {
                var legacyType = jo.GetValue("$type") ??
                                 throw new Exception($"Unable to determine type to deserialize. Missing property `{TypeDesignatingPropertyName}`");
                var legacyTypeName = legacyType.ToObject<string>()!;
                // An assembly-qualified $type such as "A.B.OrderPlaced, A.B" is cut at its first
                // comma to "A.B.OrderPlaced" and reduced to the last dot-separated segment,
                // "OrderPlaced"; the value must contain a comma for Substring to succeed.
                derivedType = legacyTypeName.Substring(0, legacyTypeName.IndexOf(","))
                    .Split(".")
                    .Last();
            }

            var derivedTypeInfo = GetTypeInfoFromDerivedType(derivedType.ToObject<string>() ?? string.Empty);

            var constructor = GetConstructor(derivedTypeInfo);

            // Each constructor parameter takes the JSON value whose name matches
            // case-insensitively, deserialized to the parameter type; a missing value passes null,
            // which reflection turns into the default for a value-type parameter.
            var constructorArgs = constructor
                .GetParameters()
                .Select(p => jo.GetValue(p.Name!, StringComparison.OrdinalIgnoreCase)?.ToObject(p.ParameterType, serializer))
                .ToArray();

            var result = constructor.Invoke(constructorArgs);

            // Writable here includes non-public setters, so a value the constructor already set
            // can be overwritten by a same-named JSON property.
            var properties = writeablePropertiesCache.GetOrAdd(
                derivedTypeInfo,
                GetWritableProperties);

            // Only use those properties explicitly itemised, as determined by `IReadOnlyList<PropertyInfo> properties`
            // Also surplus properties would be ambiguous with those on the output event's type.
            foreach (var prop in properties)
            {
                // Unlike the constructor lookup, this match is case-sensitive, so "orderId" in the
                // JSON will not set a property named OrderId.
                var data = jo.GetValue(prop.Name);
                if (data != null)
                {
                    var deserializedProperty = data.ToObject(prop.PropertyType, serializer);
                    SetPropertyValue(prop, result, deserializedProperty);
                }
            }

            return result;
        }

        static ConstructorInfo GetConstructor(TypeInfo typeInfo)
        {
            // Preference order is a non-public constructor marked JsonConstructor, then a public
            // one so marked, then the first public constructor reflection returns.
            var customConstructor = typeInfo
                .GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(c => c.GetCustomAttribute<JsonConstructorAttribute>() != null);

            if (customConstructor != null)
                return customConstructor;

            // We need at least one constructor, either public _or_ one that is decorated with JsonConstructorAttribute
            var constructors = typeInfo.GetConstructors(BindingFlags.Public | BindingFlags.Instance);

            var customPublicConstructor = constructors
                .FirstOrDefault(c => c.GetCustomAttribute<JsonConstructorAttribute>() != null);

            if (customPublicConstructor != null)
                return customPublicConstructor;

            // With several unmarked public constructors the pick depends on reflection's ordering,
            // which is not specified, so marking the intended one is the only way to make the
            // choice definite.
            var defaultConstructor = constructors.FirstOrDefault();

            if (defaultConstructor != null)
                return defaultConstructor;

            throw new Exception("Type " + typeInfo.Name + " must have at least a public constructor or a (preferably private) constructor with the 'JsonConstructorAttribute'");
        }

        static IReadOnlyList<PropertyInfo> GetWritableProperties(TypeInfo type)
        {
            return type
                .GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public |
                               BindingFlags.SetProperty)
                .Where(p => p.CanWrite && p.GetCustomAttribute(typeof(JsonIgnoreAttribute)) == null)
                .ToArray();
        }

        static object? GetPropertyValue(PropertyInfo property, object instance)
        {
            return property.GetValue(instance);
        }

        static void SetPropertyValue(PropertyInfo prop, object instance, object? value)
        {
            prop.SetValue(instance, value);
        }

        public override bool CanConvert(Type objectType)
        {
            // True for IEvent itself and every implementation, so a value declared as IEvent still
            // gets the discriminator needed to rebuild its concrete class.
            return typeof(IEvent).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
        }
    }
}

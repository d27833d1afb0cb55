/*
 * Provides extension methods that map entity properties to byte[] columns holding compressed JSON,
 * optionally encrypted with the master key, and attach a JsonValueComparer so change tracking can
 * compare and snapshot them. The typed IsJson overloads accept only single objects or collections
 * whose elements are deep-cloneable and equatable, plus string arrays and string lists, which line
 * up with the cheap paths in JsonValueComparer. All of them forward to IsJsonInternal.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;
using Octopus.Data.Model.Cloning;
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace CalvaDor.ExecutionsV2.Persistence
{
    [UsedImplicitly]
    public static class PropertyBuilderExtensionMethods
    {
        /// <summary>
        /// Marks a property as JSON, serializing the property.
        /// </summary>
        /// <param name="propertyBuilder">The property.</param>
        /// <typeparam name="T">The property type.</typeparam>
        public static PropertyBuilder<T> IsJson<T>(this PropertyBuilder<T> propertyBuilder, Lazy<JsonSerializerSettings> jsonSerializerSettings) where T : IDeepCloneable<T>, IEquatable<T>
        {
            // Reading Value forces the lazy settings once, while the property is being configured,
            // and the same settings object then serves both the converter and the comparer.
            return propertyBuilder.IsJsonInternal(jsonSerializerSettings.Value);
        }
        
        /// <summary>
        /// Same mapping for a property declared as T?, so the converter and comparer are built for
        /// the nullable type.
        /// </summary>
        public static PropertyBuilder<T?> IsNullableJson<T>(this PropertyBuilder<T?> propertyBuilder, Lazy<JsonSerializerSettings> jsonSerializerSettings) where T : IDeepCloneable<T>, IEquatable<T>
        {
            return propertyBuilder.IsJsonInternal(jsonSerializerSettings.Value);
        }

        public static PropertyBuilder<IReadOnlyCollection<T>> IsJson<T>(this PropertyBuilder<IReadOnlyCollection<T>> propertyBuilder, Lazy<JsonSerializerSettings> jsonSerializerSettings)
            where T : IDeepCloneable<T>, IEquatable<T>
        {
            return propertyBuilder.IsJsonInternal(jsonSerializerSettings.Value);
        }

        public static PropertyBuilder<List<T>> IsJson<T>(this PropertyBuilder<List<T>> propertyBuilder, Lazy<JsonSerializerSettings> jsonSerializerSettings) where T : IDeepCloneable<T>, IEquatable<T>
        {
            return propertyBuilder.IsJsonInternal(jsonSerializerSettings.Value);
        }

        public static PropertyBuilder<string[]> IsJson(this PropertyBuilder<string[]> propertyBuilder, Lazy<JsonSerializerSettings> jsonSerializerSettings)
        {
            return propertyBuilder.IsJsonInternal(jsonSerializerSettings.Value);
        }

        public static PropertyBuilder<List<string>> IsJson(this PropertyBuilder<List<string>> propertyBuilder, Lazy<JsonSerializerSettings> jsonSerializerSettings)
        {
            return propertyBuilder.IsJsonInternal(jsonSerializerSettings.Value);
        }

        static PropertyBuilder<T> IsJsonInternal<T>(this PropertyBuilder<T> propertyBuilder, JsonSerializerSettings jsonSerializerSettings)
        {
            return propertyBuilder.HasConversion<byte[]>(new CompressedJsonValueConverter<T>(jsonSerializerSettings), new JsonValueComparer<T>(jsonSerializerSettings));
        }

        /// <summary>
        /// Unlike the IsJson overloads, this takes the settings directly and puts no constraint on
        /// T, so values without a cheap path are compared and snapshotted through JSON by
        /// JsonValueComparer.
        /// </summary>
        public static PropertyBuilder<T> IsCompressedEncryptedJson<T>(this PropertyBuilder<T> propertyBuilder, IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings)
        {
            return propertyBuilder.HasConversion<byte[]>(new CompressedEncryptedJsonValueConverter<T>(encryption, jsonSerializerSettings), new JsonValueComparer<T>(jsonSerializerSettings));
        }
    }
}

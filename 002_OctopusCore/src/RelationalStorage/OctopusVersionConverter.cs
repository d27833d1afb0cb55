/*
 * Serializes IVersion values for storage and reads back both a plain string form and an object
 * form. Semantic versions are written as a bare string; other formats are written as an object
 * with Version and Format. Other formats are only accepted when the converter was built with
 * allowNonSemVer. Reading returns a semantic version for strings, uses Format when the object has
 * one, and otherwise falls back to SpecialVersion.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.RelationalStorage
{
    public class OctopusVersionConverter : JsonConverter
    {
        readonly bool allowNonSemVer;
        /// <summary>
        /// Caches the IsAssignableFrom result per requested type, so repeated CanConvert calls for
        /// the same type skip the reflection check.
        /// </summary>
        readonly ConcurrentDictionary<Type, bool> canConvertCache = new();

        public OctopusVersionConverter(bool allowNonSemVer)
        {
            this.allowNonSemVer = allowNonSemVer;
        }

        /// <summary>
        /// The parameterless form rejects every non-semantic format on both write and read.
        /// </summary>
        public OctopusVersionConverter() : this(false)
        {
        }

        public override bool CanRead => true;

        // ReSharper disable AssignNullToNotNullAttribute
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            if (value is not IVersion version)
            {
                throw new JsonSerializationException("Expected object of type " + typeof(IVersion).FullName);
            }

            // Checked before anything is written, so a rejected version leaves no partial output.
            VerifyCanParseNonSemVer(version.Format);

            if (version.Format == VersionFormat.Semantic)
                writer.WriteValue(value.ToString());
            else
            {
                // Writes {"Version": text, "Format": enum name} so ReadJson can rebuild the
                // version in its own format.
                writer.WriteStartObject();
                writer.WritePropertyName(nameof(IVersion.Version));
                writer.WriteValue(version.ToString());
                writer.WritePropertyName(nameof(IVersion.Format));
                writer.WriteValue(version.Format.ToString());
                writer.WriteEndObject();
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.String)
            {
                try
                {
                    // A bare string is always parsed as a semantic version, whatever
                    // allowNonSemVer is.
                    return VersionFactory.CreateSemanticVersion((string)reader.Value!);
                }
                catch (Exception ex)
                {
                    throw new JsonSerializationException($"Error parsing version string '{reader.Value}': {ex.PrettyPrint()}", ex);

                }
            }

            if (reader.TokenType == JsonToken.StartObject)
            {
                var jObject = (JObject)JObject.ReadFrom(reader);

                // This is the odd part, we expect this to be an object with: Version and Format
                // We don't expect it to have SpecialVersion, but if it does (which it shouldn't because we initially only serialized a string)
                // then we should just parse it into a SemanticVersion

                var version = jObject.GetValue(nameof(IVersion.Version)).Value<string>();

                // Format is matched case-insensitively against VersionFormat names; an unknown or
                // missing Format falls through to the SpecialVersion check.
                if (jObject.TryGetValue(nameof(IVersion.Format), out var formatToken) &&
                    Enum.TryParse<VersionFormat>(formatToken.Value<string>(), true, out var format))
                {
                    VerifyCanParseNonSemVer(format);
                    return VersionFactory.CreateVersion(version, format);
                }

                // Rebuilds from System.Version.Parse of the Version text plus the SpecialVersion
                // label, so Version must be a plain numeric form such as 1.2.3.
                if (jObject.TryGetValue(nameof(SemanticVersion.SpecialVersion), out var specialVersionToken))
                {
                    return VersionFactory.CreateSemanticVersion(System.Version.Parse(version),
                        specialVersionToken.Value<string>());
                }
            }

            // Reached for any other token, and for objects with neither a parsable Format nor
            // SpecialVersion.
            throw new JsonSerializationException(
                $"Unexpected token or value when parsing version. Token: {reader.TokenType}, Value: {reader.Value}");
        }
        // ReSharper restore AssignNullToNotNullAttribute

        void VerifyCanParseNonSemVer(VersionFormat format)
        {
            if (format != VersionFormat.Semantic && !allowNonSemVer)
            {
                throw new JsonSerializationException(
                    $"The default behaviour of {typeof(IVersion).Name} serialization only supports {nameof(VersionFormat.Semantic)}");
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return canConvertCache.GetOrAdd(objectType, t => typeof(IVersion).IsAssignableFrom(t));
        }
    }
}

/*
 * Converts any IVersion to and from a JSON string, and reads values back as semantic versions
 * through the version factory.
 */
using System;
using Newtonsoft.Json;
using Octopus.Versioning;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class CustomVersionJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            return typeof(IVersion).IsAssignableFrom(type);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var versionAsString = ((IVersion)value)?.ToString();
            // Null or blank version text is written as JSON null, which ReadJson turns back into
            // null.
            if (string.IsNullOrWhiteSpace(versionAsString))
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(versionAsString);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any non-null token is turned into a string, so a numeric token such as 1 is parsed
            // as the text "1".
            var versionAsString = reader.Value?.ToString();

            if (versionAsString == null)
            {
                return null;
            }

            return VersionFactory.CreateSemanticVersion(versionAsString, true);
        }
    }
}

/*
 * Converts NuGet versions to and from their JSON string form.
 */
using System;
using Newtonsoft.Json;
using NuGet.Versioning;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class CustomNuGetVersionJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            // Matches only the exact NuGetVersion type, not subclasses.
            return type == typeof(NuGetVersion);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)

        {
            var versionAsString = ((NuGetVersion)value)?.ToString();
            if(string.IsNullOrWhiteSpace(versionAsString))
            {
                return;
            }

            writer.WriteValue(versionAsString);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only string tokens are read; a JSON null or any non-string value, such as a number,
            // yields null instead of a version.
            var versionAsString = reader.Value as string;

            if (versionAsString == null)
            {
                return null;
            }

            // Malformed version text makes the NuGetVersion constructor throw.
            return new NuGetVersion(versionAsString);
        }
    }
}

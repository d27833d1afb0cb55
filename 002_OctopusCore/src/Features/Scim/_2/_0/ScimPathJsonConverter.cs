/*
 * A Newtonsoft converter that writes ScimPath as its ToString form and reads it back through the
 * ScimPath constructor.
 */
using Newtonsoft.Json;

namespace Octopus.Core.Features.Scim._2._0
{
    public class ScimPathJsonConverter : JsonConverter<ScimPath>
    {
        public override void WriteJson(JsonWriter writer, ScimPath value, JsonSerializer serializer)
        {
            writer.WriteValue(value != null ? value.ToString() : null);
        }

        public override ScimPath ReadJson(JsonReader reader, System.Type objectType, ScimPath existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Non-string tokens, JSON null and blank strings become a null path instead of
            // reaching the constructor, which rejects blank input.
            if (reader.Value is not string value || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return new ScimPath(value);
        }
    }
}

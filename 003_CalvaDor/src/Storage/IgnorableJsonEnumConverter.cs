/*
 * Converts enums, including nullable enums, to and from their names in JSON. On read, the name is
 * matched ignoring case. Unknown text falls back to a member named "None" if the enum has one, and
 * throws otherwise.
 */
using System;
using System.Linq;
using Raven.Imports.Newtonsoft.Json;
using Raven.Imports.Newtonsoft.Json.Utilities;

namespace CalvaDor.Storage
{
    public class IgnorableJsonEnumConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // ToString writes the member name; a value with no named member is written as its
            // number.
            writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var t = Nullable.GetUnderlyingType(objectType) ?? objectType;

            // A JSON null becomes null only for Nullable<T> targets.
            if (t != objectType && reader.TokenType == JsonToken.Null)
                return null;

            if (reader.Value == null)
            {
                // Any other token with no value yields the enum's default, whose numeric value is
                // 0.
                return Activator.CreateInstance(t);
            }

            var names = Enum.GetNames(t);

            var enumText = reader.Value.ToString();
            if (!String.IsNullOrEmpty(enumText))
            {
                // For example, "running" matches a member Running. A numeric token such as 2
                // becomes the text "2", matches no name, and falls through to "None".
                var caseAndDashInsensitiveName =
                    names.Where(n => string.Equals(n, enumText, StringComparison.OrdinalIgnoreCase))
                         .FirstOrDefault();
                if (caseAndDashInsensitiveName != null)
                {
                    return Enum.Parse(t, caseAndDashInsensitiveName);
                }
            }

            // the enum has changed since the activity was written, so we need to return a default
            var hasNone = names.Contains("None");
            if (hasNone)
            {
                return Enum.Parse(t, "None", true);
            }

            throw new Exception(string.Format("Cannot convert {0} to type {1}", enumText, t.FullName));
        }

        public override bool CanConvert(Type objectType)
        {
            var t = Nullable.GetUnderlyingType(objectType) ?? objectType;
            return t.IsEnum();
        }
    }
}

/*
 * Converts Uri values to and from their JSON string text.
 */
using System;
using Newtonsoft.Json;

namespace Octopus.Core.RelationalStorage
{
    public class UriJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Exact type match, so Uri subclasses are not handled here.
            return typeof(Uri) == objectType;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null Uri is written as JSON null.
            var s = value?.ToString();
            writer.WriteValue(s);
        }

        public override object ReadJson(JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            // Only string and null tokens are accepted; numbers, objects and other tokens throw.
            if (reader.TokenType != JsonToken.String && reader.TokenType != JsonToken.Null)
            {
                throw new InvalidOperationException("Unexpected token: " + reader.TokenType);
            }

            var s = (string?)reader.Value;
            // The string goes to new Uri, so it must be a form that constructor accepts.
            return s == null ? null : new Uri(s);
        }
    }
}

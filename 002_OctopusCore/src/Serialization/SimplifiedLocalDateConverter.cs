/*
 * Newtonsoft converter that stores a NodaTime LocalDate as one string produced by the
 * ToShortFormat extension and parses it back with FromShortFormat.
 */
using System;
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Extensions;

namespace Octopus.Core.Serialization
{
    public class SimplifiedLocalDateConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Any non-null value other than a LocalDate is refused with a
            // JsonSerializationException rather than written in some other form.
            if (!(value is LocalDate localDate))
                throw new JsonSerializationException("Expected object of type "+ typeof(LocalDate).FullName);

            writer.WriteValue(localDate.ToShortFormat());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null becomes null and strings are parsed. Numbers, objects or any other token
            // raise an exception naming the token type.
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.String)
                return reader.Value.ToString().FromShortFormat();

            throw new Exception("Unable to parse token type " + reader.TokenType + " as string");
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(LocalDate).IsAssignableFrom(objectType);
        }
    }
}

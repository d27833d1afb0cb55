/*
 * Extends the string enum converter for MachineStatus so that JSON holding "Online" or "Offline"
 * can still be read when the standard enum conversion rejects it. ReadJson tries the base
 * conversion first. Only when that throws a JsonSerializationException does it fall back to a
 * case-insensitive match on the reader's current string token.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.RelationalStorage.Converter
{
    /// <summary>
    /// Deserializes previously serialized enum values "Online" and "Offline" (case-insensitive)
    /// when the standard conversion fails. If it fails here, we assume it's an invalid format, and abort deserialization.
    /// </summary>
    public class MachineStatusConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch (JsonSerializationException)
            {
                // The base exception is swallowed here. If the fallback also fails, only its own
                // message reaches the caller.
                return ParseFromLegacyValue(reader);
            }
        }

        static MachineStatus ParseFromLegacyValue(JsonReader reader)
        {
            if (reader.TokenType == JsonToken.String)
            {
                // A String token always carries a value, which the null-forgiving operator relies
                // on. For example, "ONLINE" or "online" matches the second check.
                var stringValue = reader.Value!.ToString();
                if (stringValue.Equals("Offline", StringComparison.OrdinalIgnoreCase))
                    return MachineStatus.Offline;
                if (stringValue.Equals("Online", StringComparison.OrdinalIgnoreCase))
                    return MachineStatus.Online;
            }

            // Non-string tokens, such as integers or nulls, and any other text end here.
            throw new JsonSerializationException($"Error converting value {reader.Value} to MachineStatus");
        }

        /// <summary>
        /// Only the exact MachineStatus type matches, so a nullable MachineStatus is not handled by
        /// this converter.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(MachineStatus);
    }
}

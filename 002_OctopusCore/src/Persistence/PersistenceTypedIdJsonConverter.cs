using System;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Persistence
{
    /// <summary>
    /// Typed ids are written as their legacy string id and read back as the database id class that
    /// matches the target type.
    /// </summary>
    public class PersistenceTypedIdJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IPersistenceTypedId).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null id is refused rather than written as JSON null, matching ReadJson, which
            // rejects null tokens.
            if (value == null)
            {
                throw new InvalidOperationException("Cannot serialise a null IPersistenceTypedId");
            }

            var id = (IPersistenceTypedId)value;
            writer.WriteValue(id.ToLegacyStringId());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Both a null token and a token with no value are refused.
            if (reader.TokenType == JsonToken.Null || reader.Value == null)
                throw new InvalidOperationException("A IPersistenceTypedId cannot be null");

            // Numbers and other non-string tokens are rejected, since ids are always written as
            // strings.
            if (!(reader.Value is string value))
                throw new InvalidOperationException("A IPersistenceTypedId must be serialised as a string");

            // Note: 
            // According to this https://www.newtonsoft.com/json/help/html/T_Newtonsoft_Json_JsonConverter.htm
            // "CanConvert(Type) CanConvert(Type) method and the JsonConverter(Type) attribute do not register the specified type for serialization and deserialization.
            // For that, you must use JsonConverterAttribute or JsonSerializerSettings."
            //
            // This means that any time we try to deserialize a IPersistenceTypedId, they provide the exact runtime and statically compiled type we can convert.
            if (objectType == typeof(DeploymentSettingsIdentifier)) return new DeploymentSettingsDatabaseId(value);
            // Each identifier type maps to its own database id class, built from the raw string.
            if (objectType == typeof(VariableSetIdentifier)) return new VariableSetDatabaseId(value);
            if (objectType == typeof(DeploymentProcessIdentifier)) return new DeploymentProcessDatabaseId(value);
            if (objectType == typeof(RunbookIdentifier)) return new RunbookDatabaseId(value);
            if (objectType == typeof(RunbookProcessIdentifier)) return new RunbookProcessDatabaseId(value);

            // Any new IPersistenceTypedId type needs a branch above, or reading it throws.
            throw new NotImplementedException($"Unhandled IPersistenceTypedId type: {objectType.FullName}");
        }
    }
}

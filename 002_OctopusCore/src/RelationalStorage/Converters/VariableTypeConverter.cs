/*
 * Json.NET converter that stores a VariableType as its string Value and turns that string back
 * into a VariableType through the injected registry.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using Octopus.Variables;

namespace Octopus.Core.RelationalStorage.Converters
{
    public class VariableTypeConverter : JsonConverter<VariableType>
    {
        readonly IVariableTypeRegistry registry;

        public VariableTypeConverter(IVariableTypeRegistry registry)
        {
            this.registry = registry;
        }

        public override VariableType ReadJson(JsonReader reader,
                                              Type objectType,
                                              VariableType? existingValue,
                                              bool hasExistingValue,
                                              JsonSerializer serializer)
        {
            // The as cast makes a null token or a non-string token, such as a number, yield null,
            // which is then rejected as blank.
            var value = reader.Value as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new JsonSerializationException("Variable Type must be a non-empty string.");
            }

            try
            {
                return registry.Resolve(value);
            }
            catch (Exception)
            {
                // Any failure from Resolve is reported as a JsonSerializationException naming the
                // value; the original exception is not attached.
                throw new JsonSerializationException($"Invalid Variable Type {value}.");
            }
        }

        public override void WriteJson(JsonWriter writer, VariableType? value, JsonSerializer serializer)
        {
            // A null VariableType, or one whose Value is blank, writes nothing.
            if (string.IsNullOrWhiteSpace(value?.Value))
            {
                return;
            }

            writer.WriteValue(value.Value);
        }
    }
}

/*
 * Lets Newtonsoft.Json treat a StepPackageInputsResource as its raw JSON object. Writing emits
 * only the wrapped Value, with no wrapper properties. Reading loads the current object and wraps
 * it. A JSON null maps to a null resource in both directions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

public class StepPackageInputsResourceJsonConverter : JsonConverter<StepPackageInputsResource>
{
    public override void WriteJson(JsonWriter writer, StepPackageInputsResource? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        // Serialize the backing value
        serializer.Serialize(writer, value.Value);
    }

    public override StepPackageInputsResource? ReadJson(JsonReader reader,
        Type objectType,
        StepPackageInputsResource? existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        // Load the Json we are deserializing and wrap it in a StepPackageInputsResource
        var valueJson = JObject.Load(reader);
        // JObject.Load throws unless the reader is positioned at an object start, so arrays and
        // scalars are rejected. existingValue is ignored and a new wrapper is always built.
        var ret = new StepPackageInputsResource(valueJson);
        return ret;
    }
}

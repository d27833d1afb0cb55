/*
 * Makes DeploymentTargetMetadata read and write as its wrapped JSON object rather than as a
 * wrapper type.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets.Licensing;

namespace Octopus.Core.Resources;

public class DeploymentTargetMetadataJsonConverter : JsonConverter<DeploymentTargetMetadata>
{
    public override void WriteJson(JsonWriter writer, DeploymentTargetMetadata value, JsonSerializer serializer)
    {
        // Only the inner Value is written, so the wrapper adds no property of its own to the JSON.
        serializer.Serialize(writer, value.Value);
    }

    public override DeploymentTargetMetadata ReadJson(JsonReader reader, Type objectType, DeploymentTargetMetadata existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // The token must be a JSON object, and any existing value is ignored.
        return new DeploymentTargetMetadata(JObject.Load(reader));
    }
}

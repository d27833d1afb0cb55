/*
 * Writes the value as JSON by handing it whole to the supplied serializer, whose settings decide
 * the output.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

public class StepPackageInputsResourceJsonSerializer : IStepPackageInputsResourceJsonSerializer
{
    public void Serialize(JsonWriter writer, IMayBeFromAStepPackageResource value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value);
    }
}

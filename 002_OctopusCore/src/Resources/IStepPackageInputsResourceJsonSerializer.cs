/*
 * Declares how a step package resource value, possibly null, is written to a Newtonsoft.Json
 * writer.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

public interface IStepPackageInputsResourceJsonSerializer
{
    void Serialize(JsonWriter writer, IMayBeFromAStepPackageResource? value, JsonSerializer serializer);
}

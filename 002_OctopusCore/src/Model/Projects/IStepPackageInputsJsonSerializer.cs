/*
 * Writes an item's step package inputs through a Newtonsoft JSON writer.
 */
using Newtonsoft.Json;

namespace Octopus.Core.Model.Projects;

public interface IStepPackageInputsJsonSerializer
{
    void Serialize(JsonWriter writer, IMayBeFromAStepPackage value, JsonSerializer serializer);        
}

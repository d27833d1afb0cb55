/*
 * Writes a value that may come from a step package through the caller's serializer, declaring its
 * type as object instead of IMayBeFromAStepPackage.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;

namespace Octopus.Migrator.Cli;

public class MigratorStepPackageInputsJsonSerializer : IStepPackageInputsJsonSerializer
{
    public void Serialize(JsonWriter writer, IMayBeFromAStepPackage? value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value, typeof(object));
    }
}

/*
 * For any type assignable to IVersion, reads a YAML scalar and turns its text into a version with
 * SemVerFactory.TryCreateVersion. Writing is not supported and throws.
 */
using Octopus.Versioning;
using Octopus.Versioning.Semver;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Octopus.Core.Serialization.Yaml;

public class VersionYamlTypeConverter : IYamlTypeConverter
{
    public bool Accepts(Type type)
    {
        return type.IsAssignableTo(typeof(IVersion));
    }

    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        return SemVerFactory.TryCreateVersion(parser.Consume<YamlDotNet.Core.Events.Scalar>().Value);
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        throw new NotSupportedException();
    }
}

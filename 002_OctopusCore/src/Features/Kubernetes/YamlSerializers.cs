/*
 * Builds a default YamlDotNet serializer, constructing a new instance on each call.
 */
using YamlDotNet.Serialization;

namespace Octopus.Core.Features.Kubernetes
{
    public static class YamlSerializers
    {
        public static ISerializer ObservabilityYamlSerializer()
        {
            return new SerializerBuilder().Build();
        }
    }
}

/*
 * Abstract JsonSerializer that applies the given settings through the Configure extension when
 * constructed.
 */
using Newtonsoft.Json;
using Octopus.Core.Extensions;

namespace Octopus.Core.Serialization.Json;

public abstract class OctopusJsonSerializer : JsonSerializer
{
    protected OctopusJsonSerializer(JsonSerializerSettings settings)
    {
        this.Configure(settings);
    }
}

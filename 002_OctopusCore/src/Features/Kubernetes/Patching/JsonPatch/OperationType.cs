/*
 * The six JSON Patch operations. The converter writes them as member names, not numbers.
 */
using System.Text.Json.Serialization;

namespace Octopus.Core.Features.Kubernetes.Patching.JsonPatch
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OperationType
    {
        Add,
        Remove,
        Replace,
        Move,
        Copy,
        Test
    }
}

/*
 * Three kinds of JSON node: object, array or plain value.
 */
namespace Octopus.Core.Features.Kubernetes.Patching.JsonPatch;

enum JsonNodeKind
{
    Object,
    Array,
    Value
}

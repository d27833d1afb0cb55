/*
 * Case-insensitive string identifier for a Kubernetes task resource status, marked as an ID tiny
 * type.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes;

public class KubernetesTaskResourceStatusId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public KubernetesTaskResourceStatusId(string value) : base(value)
    {
    }
}

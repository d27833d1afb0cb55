using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// Holds the id of a kubernetes execution sensitive values as a string, compared without regard to case.
/// </summary>
public class KubernetesExecutionSensitiveValuesId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public KubernetesExecutionSensitiveValuesId(string value) : base(value)
    {
    }
}

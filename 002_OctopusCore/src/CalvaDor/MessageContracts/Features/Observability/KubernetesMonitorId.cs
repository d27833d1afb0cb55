using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Holds the id of a kubernetes monitor as a string, compared without regard to case.
/// </summary>
public class KubernetesMonitorId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public KubernetesMonitorId(string value) : base(value)
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

/// <summary>
/// Holds the id of a argo cd application source as a string, compared without regard to case.
/// </summary>
public class ArgoCDApplicationSourceId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ArgoCDApplicationSourceId(string value) : base(value)
    {
    }
}

using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

/// <summary>
/// Holds the id of a argo cd application source git state as a string, compared without regard to case.
/// </summary>
public class ArgoCDApplicationSourceGitStateId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ArgoCDApplicationSourceGitStateId(string value) : base(value)
    {
    }
}

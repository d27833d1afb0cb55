using System.Diagnostics.CodeAnalysis;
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

public static class ArgoCDApplicationSourceGitStateIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ArgoCDApplicationSourceGitStateId? ToArgoCDApplicationSourceGitStateId(this string? value) => value == null ? null : new ArgoCDApplicationSourceGitStateId(value);
}

using System.Diagnostics.CodeAnalysis;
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

public static class ArgoCDApplicationSourceIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ArgoCDApplicationSourceId? ToArgoCDApplicationSourceId(this string? value) => value == null ? null : new ArgoCDApplicationSourceId(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

/// <summary>
/// Holds the id of a argo cd application as a string, compared without regard to case.
/// </summary>
public class ArgoCDApplicationId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ArgoCDApplicationId(string value) : base(value)
    {
    }
}

public static class ArgoCDApplicationIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ArgoCDApplicationId? ToArgoCDApplicationId(this string? value) => value == null ? null : new ArgoCDApplicationId(value);
}

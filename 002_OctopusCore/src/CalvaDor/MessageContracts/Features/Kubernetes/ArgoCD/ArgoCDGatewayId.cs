using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

/// <summary>
/// Holds the id of a argo cd gateway as a string, compared without regard to case.
/// </summary>
public class ArgoCDGatewayId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ArgoCDGatewayId(string value) : base(value)
    {
    }
}

public static class ArgoCDGatewayIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ArgoCDGatewayId? ToArgoCDGatewayId(this string? value) => value == null ? null : new ArgoCDGatewayId(value);
}

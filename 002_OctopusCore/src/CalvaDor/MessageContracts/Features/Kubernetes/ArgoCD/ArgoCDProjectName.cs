using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

/// <summary>
/// Holds a argo cd project name as a string, compared without regard to case.
/// </summary>
public class ArgoCDProjectName : CaseInsensitiveStringTinyType
{
    public ArgoCDProjectName(string value) : base(value)
    {
    }
}

public static class ArgoCDProjectNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ArgoCDProjectName? ToArgoCDProjectName(this string? value) => value == null ? null : new ArgoCDProjectName(value);
}

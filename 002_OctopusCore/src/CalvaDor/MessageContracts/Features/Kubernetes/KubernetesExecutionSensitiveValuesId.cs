using System.Diagnostics.CodeAnalysis;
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

public static class KubernetesExecutionSensitiveValuesIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static KubernetesExecutionSensitiveValuesId? ToKubernetesExecutionSensitiveValuesId(this string? value) => value == null ? null : new KubernetesExecutionSensitiveValuesId(value);
}

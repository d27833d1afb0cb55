using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze;

/// <summary>
/// Holds the id of a deployment freeze override as a string, compared without regard to case.
/// </summary>
public class DeploymentFreezeOverrideId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public DeploymentFreezeOverrideId(string value) : base(value)
    {
    }
}

public static class DeploymentFreezeOverrideIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentFreezeOverrideId? ToDeploymentFreezeOverrideId(this string? value) => value == null ? null : new DeploymentFreezeOverrideId(value);
}

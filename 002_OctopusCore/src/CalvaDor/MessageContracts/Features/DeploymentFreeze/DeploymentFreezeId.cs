using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze;

/// <summary>
/// Holds the id of a deployment freeze as a string, compared without regard to case.
/// </summary>
public class DeploymentFreezeId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public DeploymentFreezeId(string value) : base(value)
    {
    }
}

public static class DeploymentFreezeIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentFreezeId? ToDeploymentFreezeId(this string? value) => value == null ? null : new DeploymentFreezeId(value);
}

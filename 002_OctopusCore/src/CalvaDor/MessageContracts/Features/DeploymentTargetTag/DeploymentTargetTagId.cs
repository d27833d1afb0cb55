using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentTargetTag;

/// <summary>
/// Holds the id of a deployment target tag as a string, compared without regard to case.
/// </summary>
public class DeploymentTargetTagId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public DeploymentTargetTagId(string value) : base(value)
    {
    }
}

public static class DeploymentTargetTagIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentTargetTagId? ToDeploymentTargetTagId(this string? value) => value == null ? null : new DeploymentTargetTagId(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Holds either the id or the name of a deployment environment as a string, compared without regard to case.
/// </summary>
public class DeploymentEnvironmentIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public DeploymentEnvironmentIdOrName(string value) : base(value)
    {
    }
}

public static class DeploymentEnvironmentIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentEnvironmentIdOrName? ToDeploymentEnvironmentIdOrName(this string? value) => value == null ? null : new DeploymentEnvironmentIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentEnvironmentIdOrName? ToDeploymentEnvironmentIdOrName(this DeploymentEnvironmentId? value) => value == null ? null : new DeploymentEnvironmentIdOrName(value.Value);
}

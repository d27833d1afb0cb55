using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Holds a deployment environment name as a string, compared without regard to case.
/// </summary>
public class DeploymentEnvironmentName : CaseInsensitiveStringTinyType
{
    public DeploymentEnvironmentName(string value) : base(value)
    {
    }
}

public static class DeploymentEnvironmentNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentEnvironmentName? ToDeploymentEnvironmentName(this string? value) => value == null ? null : new DeploymentEnvironmentName(value);
}

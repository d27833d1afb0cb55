using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Holds the id of a deployment environment as a string, compared without regard to case.
/// </summary>
public class DeploymentEnvironmentId : CaseInsensitiveStringTinyType, IIdTinyType, IEnvironmentSpecification
{
    public DeploymentEnvironmentId(string value) : base(value)
    {
    }
}

public static class DeploymentEnvironmentIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentEnvironmentId? ToDeploymentEnvironmentId(this string? value) => value == null ? null : new DeploymentEnvironmentId(value);
}

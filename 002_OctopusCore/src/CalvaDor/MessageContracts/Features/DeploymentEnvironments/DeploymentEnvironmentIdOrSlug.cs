using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Holds either the id or the slug of a deployment environment as a string, compared without regard to case.
/// </summary>
public class DeploymentEnvironmentIdOrSlug : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public DeploymentEnvironmentIdOrSlug(string value) : base(value)
    {
    }
}

public static class DeploymentEnvironmentIdOrSlugExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentEnvironmentIdOrSlug? ToDeploymentEnvironmentIdOrSlug(this string? value) => value == null ? null : new DeploymentEnvironmentIdOrSlug(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentEnvironmentIdOrSlug? ToDeploymentEnvironmentIdOrSlug(this DeploymentEnvironmentId? value) => value == null ? null : new DeploymentEnvironmentIdOrSlug(value.Value);
}

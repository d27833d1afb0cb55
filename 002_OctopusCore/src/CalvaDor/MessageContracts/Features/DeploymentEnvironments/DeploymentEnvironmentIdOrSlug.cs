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

    /// <summary>
    /// The value read as an id; whether it is one is only known by looking it up (callers try it as both).
    /// </summary>
    public static string AsId(this DeploymentEnvironmentIdOrSlug idOrSlug) => idOrSlug.Value;

    /// <summary>
    /// The value read as a slug; callers try it as an id too.
    /// </summary>
    public static string AsSlug(this DeploymentEnvironmentIdOrSlug idOrSlug) => idOrSlug.Value;
}

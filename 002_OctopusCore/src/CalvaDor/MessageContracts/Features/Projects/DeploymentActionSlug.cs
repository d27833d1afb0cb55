using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds a deployment action slug as a string, compared without regard to case.
/// </summary>
public class DeploymentActionSlug : CaseInsensitiveStringTinyType
{
    public DeploymentActionSlug(string value) : base(value)
    {
    }
}

public static class DeploymentActionSlugExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentActionSlug? ToDeploymentActionSlug(this string? value) => value == null ? null : new DeploymentActionSlug(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Holds the id of a deployment as a string, compared without regard to case.
/// </summary>
public class DeploymentId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public DeploymentId(string value) : base(value)
    {
    }
}

public static class DeploymentIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentId? ToDeploymentId(this string? value) => value == null ? null : new DeploymentId(value);
}

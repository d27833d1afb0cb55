using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds the id of a deployment action as a string, compared without regard to case.
/// </summary>
public class DeploymentActionId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public DeploymentActionId(string value) : base(value)
    {
    }
}

public static class DeploymentActionIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentActionId? ToDeploymentActionId(this string? value) => value == null ? null : new DeploymentActionId(value);
}

using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds either the id or the name of a deployment action as a string, compared without regard to case.
/// </summary>
public class DeploymentActionIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public DeploymentActionIdOrName(string value) : base(value)
    {
    }
}

public static class DeploymentActionIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentActionIdOrName? ToDeploymentActionIdOrName(this string? value) => value == null ? null : new DeploymentActionIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static DeploymentActionIdOrName? ToDeploymentActionIdOrName(this DeploymentActionId? value) => value == null ? null : new DeploymentActionIdOrName(value.Value);
}

using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.DeploymentProcesses.MessageContracts;

/// <summary>
/// Ids carry the fixed prefix "deploymentprocess-Projects-" followed by a number.
/// </summary>
public class DeploymentProcessId : PrefixedNumericStringTinyType, IIdTinyType
{
    /// <summary>
    /// Internal, so code outside this assembly cannot build an id from an arbitrary string.
    /// </summary>
    internal DeploymentProcessId(string value) : base(value, "deploymentprocess-Projects-") { }
}

public static class DeploymentProcessIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    public static DeploymentProcessId? ToDeploymentProcessId(this string? value) => value == null ? null : new DeploymentProcessId(value);
}

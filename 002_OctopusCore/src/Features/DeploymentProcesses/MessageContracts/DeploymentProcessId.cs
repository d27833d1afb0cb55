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

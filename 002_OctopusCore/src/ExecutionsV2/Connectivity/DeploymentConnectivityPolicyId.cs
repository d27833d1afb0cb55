/*
 * Case-insensitive string id for connectivity policies; the parameterless constructor creates a
 * new sequential guid string, giving each new policy its own id.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.ExecutionsV2.Connectivity;

public class DeploymentConnectivityPolicyId(string value) : CaseInsensitiveStringTinyType(value)
{
    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    public DeploymentConnectivityPolicyId() : this(SequentialGuidValueGenerator.SingleString())
    {
    }
}

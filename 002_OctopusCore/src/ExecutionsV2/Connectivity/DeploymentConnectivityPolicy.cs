using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts;

namespace Octopus.Core.ExecutionsV2.Connectivity;

[GenerateIEquatable, GenerateIDeepCloneable]
public partial class DeploymentConnectivityPolicy : IDeepCloneable<DeploymentConnectivityPolicy>, IEquatable<DeploymentConnectivityPolicy>
{
    /// <summary>
    /// A new sequential GUID id is made for each instance; the constructor never takes an id.
    /// </summary>
    public DeploymentConnectivityPolicyId Id { get; private set; } = new DeploymentConnectivityPolicyId();
    
    /// <summary>
    /// The parameter order differs from the assignment order; ExcludeUnhealthyTargets comes second
    /// among the parameters.
    /// </summary>
    public DeploymentConnectivityPolicy(
        SkipMachineBehavior skipMachineBehavior,
        bool excludeUnhealthyTargets,
        ReferenceCollection targetRoles)
    {
        SkipMachineBehavior = skipMachineBehavior;
        TargetRoles = targetRoles;
        ExcludeUnhealthyTargets = excludeUnhealthyTargets;
    }

    public SkipMachineBehavior SkipMachineBehavior { get; private set; }
    public ReferenceCollection TargetRoles { get; private set; }
    public bool ExcludeUnhealthyTargets { get; private set; }
}

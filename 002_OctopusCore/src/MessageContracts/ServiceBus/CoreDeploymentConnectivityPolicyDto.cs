using CalvaDor.MessageContracts;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A deployment's connectivity policy as the messages carry it: which unavailable or unhealthy
/// targets are skipped, and the target roles the policy covers.
/// </summary>
public record CoreDeploymentConnectivityPolicyDto(string Id, CoreSkipMachineBehaviorDto SkipMachineBehavior, bool ExcludeUnhealthyTargets, ReferenceCollection TargetRoles);

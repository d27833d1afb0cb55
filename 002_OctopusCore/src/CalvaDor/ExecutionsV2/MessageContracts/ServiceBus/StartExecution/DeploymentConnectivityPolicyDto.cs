using CalvaDor.MessageContracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// How an execution treats deployment targets it cannot reach or that are unhealthy; the target
/// roles limit which targets may be skipped (empty: all of them).
/// </summary>
public record DeploymentConnectivityPolicyDto(
    SkipMachineBehavior SkipMachineBehavior,
    bool ExcludeUnhealthyTargets,
    ReferenceCollection TargetRoles);

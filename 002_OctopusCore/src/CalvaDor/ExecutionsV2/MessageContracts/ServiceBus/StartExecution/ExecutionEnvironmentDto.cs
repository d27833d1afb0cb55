using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// The environment an execution runs in. For an ephemeral environment the parent environment id
/// is set as well.
/// </summary>
public record ExecutionEnvironmentDto(
    DeploymentEnvironmentId Id,
    string Name,
    bool AllowDynamicInfrastructure,
    DeploymentEnvironmentId? ParentEnvironmentId);

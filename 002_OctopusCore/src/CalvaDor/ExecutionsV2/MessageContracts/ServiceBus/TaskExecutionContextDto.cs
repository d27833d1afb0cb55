using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The ids a deployment or runbook run task runs under (the execution id is the deployment's or the
/// runbook run's), with the values to mask in its output.
/// </summary>
public record TaskExecutionContextDto(
    ModellingExecutionId ExecutionId,
    ExecutionType ExecutionType,
    ServerTaskId ServerTaskId,
    ProjectId ProjectId,
    SpaceId SpaceId,
    DeploymentEnvironmentId EnvironmentId,
    DeploymentActionId ActionId,
    TenantId TenantId,
    MachineId TargetId,
    SensitiveStringArray SensitiveValues);

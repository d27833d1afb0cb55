using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A process execution has started, or resumed after a pause, for a deployment or a runbook run.
/// </summary>
public record ProcessExecutionStartedOrResumedServiceBusEvent(
    bool WasResumed,
    ModellingExecutionId ExecutionId,
    ExecutionType ExecutionType,
    SpaceId SpaceId,
    ProjectId ProjectId,
    ExecutionOwnerId ExecutionOwnerId,
    DeploymentEnvironmentId EnvironmentId,
    TenantId? TenantId,
    CorrelationId ServerTaskCorrelationId) : IEvent;

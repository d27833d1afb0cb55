using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Runs a health check step: the kind of check and how errors are handled, which targets (by role, or the specific and excluded machines) in which environment and tenant.
/// </summary>
public record HealthCheckCommand(
    HealthCheckId HealthCheckId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    string HealthCheckType,
    string ErrorHandling,
    string[] Roles,
    string[] SpecificMachines,
    string[] ExcludedMachines,
    CorrelationId TaskLogCorrelationId,
    TenantId? TenantId,
    DeploymentEnvironmentId EnvironmentId) : ICommand, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;

/*
 * Carries, as an NServiceBus command, what the core endpoint needs to create a manual intervention
 * interruption for one step of an execution. It names the task, the space, the log correlation id,
 * the step's action id and name, the project, the environment and an optional tenant. It also
 * holds the execution id, the interruption's variables and an external interruption id chosen by
 * the sender. Values are fixed in the constructor and exposed read-only.
 */
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Asks the core endpoint to create a manual intervention interruption for a step of an
/// execution. The answer is a creation succeeded or failed event that carries the same external
/// interruption id.
/// </summary>
public class CreateManualInterventionInterruptionCommand : ICommand
{
    /// <summary>
    /// actionId, actionName and executionId are untyped strings, so the compiler cannot catch them
    /// being passed in the wrong order.
    /// </summary>
    public CreateManualInterventionInterruptionCommand(ServerTaskId serverTaskId,
        SpaceId spaceId,
        CorrelationId taskLogCorrelationId,
        string actionId,
        string actionName,
        ProjectId projectId,
        DeploymentEnvironmentId deploymentEnvironmentId,
        TenantId? tenantId,
        string executionId,
        InterruptionVariablesDto interruptionVariablesDto,
        ExternalInterruptionId externalInterruptionId)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        TaskLogCorrelationId = taskLogCorrelationId;
        ActionId = actionId;
        ActionName = actionName;
        ProjectId = projectId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
        TenantId = tenantId;
        ExecutionId = executionId;
        InterruptionVariablesDto = interruptionVariablesDto;
        ExternalInterruptionId = externalInterruptionId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public CorrelationId TaskLogCorrelationId { get; }
    public string ActionId { get; }
    public string ActionName { get; }
    public ProjectId ProjectId { get; }
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; }
    /// <summary>
    /// Nullable, unlike every other id in the command.
    /// </summary>
    public TenantId? TenantId { get; }
    public string ExecutionId { get; }
    public InterruptionVariablesDto InterruptionVariablesDto { get; }
    /// <summary>
    /// Supplied by the sender, so the answering event can be matched back to this command.
    /// </summary>
    public ExternalInterruptionId ExternalInterruptionId { get; }
}

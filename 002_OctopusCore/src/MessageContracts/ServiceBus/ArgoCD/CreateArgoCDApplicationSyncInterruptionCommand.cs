/*
 * Carries, as an NServiceBus command, what the core endpoint needs to create an interruption for
 * one step of a server task. It names the space, the task log correlation id, the step's action id
 * and name, the project, the environment and an optional tenant. It also holds the execution id,
 * the interruption's variables and an external id that the answering event repeats. Every value is
 * set once in the constructor and read through get-only properties, so the message cannot change
 * after it is built.
 */
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// Asks the core endpoint to create an interruption that waits until the updated Argo CD
/// applications are in sync. The answer is a creation succeeded or failed event that carries the
/// same external id.
/// </summary>
public class CreateArgoCDApplicationSyncInterruptionCommand : ICommand
{
    /// <summary>
    /// actionId, actionName and executionId are all plain strings and sit close together in the
    /// parameter list, so passing one in another's place still compiles.
    /// </summary>
    public CreateArgoCDApplicationSyncInterruptionCommand(ServerTaskId serverTaskId,
        SpaceId spaceId,
        CorrelationId taskLogCorrelationId,
        string actionId,
        string actionName,
        ProjectId projectId,
        DeploymentEnvironmentId deploymentEnvironmentId,
        TenantId? tenantId,
        string executionId,
        ArgoCDApplicationSyncInterruptionVariablesDto interruptionVariablesDto,
        ExternalVerifyArgoCDApplicationHealthyId externalId)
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
        // The external id is a constructor argument, so the sender chooses it and can use it to
        // recognise the event that answers this command.
        ExternalId = externalId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public CorrelationId TaskLogCorrelationId { get; }
    public string ActionId { get; }
    public string ActionName { get; }
    public ProjectId ProjectId { get; }
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; }
    /// <summary>
    /// The only id here declared nullable; the others are required by their types.
    /// </summary>
    public TenantId? TenantId { get; }
    public string ExecutionId { get; }
    public ArgoCDApplicationSyncInterruptionVariablesDto InterruptionVariablesDto { get; }
    public ExternalVerifyArgoCDApplicationHealthyId ExternalId { get; }
}

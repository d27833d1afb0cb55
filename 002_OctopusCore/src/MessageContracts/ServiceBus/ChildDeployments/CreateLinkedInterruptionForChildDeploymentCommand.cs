/*
 * Carries, as an NServiceBus command, what is needed to raise an interruption on a parent
 * deployment on behalf of a child task. It holds the space, the parent deployment, the parent and
 * child tasks, the project, the environment and an optional tenant. It also carries the task log
 * correlation id and the title and instructions to show. Every value is set once in the
 * constructor and read through get-only properties.
 */
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;

/// <summary>
/// Asks the core endpoint to raise an interruption on the parent deployment, titled with the
/// step's name and showing the instructions, and to link the child task's pending interruptions
/// to it.
/// </summary>
public class CreateLinkedInterruptionForChildDeploymentCommand : ICommand
{
    /// <summary>
    /// The child and parent task ids share a type and are adjacent parameters with the child first,
    /// so swapping them compiles without complaint.
    /// </summary>
    public CreateLinkedInterruptionForChildDeploymentCommand(SpaceId spaceId,
        string instructions,
        DeploymentId parentDeploymentId,
        ServerTaskId childServerTaskId,
        ServerTaskId parentServerTaskId,
        ProjectId projectId,
        DeploymentEnvironmentId environmentId,
        TenantId? tenantId,
        CorrelationId taskLogCorrelationId,
        string title)
    {
        SpaceId = spaceId;
        Instructions = instructions;
        ParentDeploymentId = parentDeploymentId;
        ChildServerTaskId = childServerTaskId;
        ParentServerTaskId = parentServerTaskId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TenantId = tenantId;
        TaskLogCorrelationId = taskLogCorrelationId;
        Title = title;
    }

    public SpaceId SpaceId { get; }
    public string Instructions { get; }
    public DeploymentId ParentDeploymentId { get; }
    public ServerTaskId ChildServerTaskId { get; }
    public ServerTaskId ParentServerTaskId { get; }
    public ProjectId ProjectId { get; }
    public DeploymentEnvironmentId EnvironmentId { get; }
    /// <summary>
    /// The only id declared nullable, for deployments without a tenant.
    /// </summary>
    public TenantId? TenantId { get; }
    public CorrelationId TaskLogCorrelationId { get; }
    public string Title { get; }
}

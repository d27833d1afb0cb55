using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources;

/// <summary>
/// One dashboard cell: a deployment of a release of a project to an environment (for a tenant,
/// when it has one), with the state of its task and how long it took.
/// </summary>
public class DashboardItemResource : Resource<DeploymentId>
{
    public ProjectId? ProjectId { get; set; }

    public DeploymentEnvironmentId? EnvironmentId { get; set; }

    public ReleaseId? ReleaseId { get; set; }

    public DeploymentId? DeploymentId { get; set; }

    public string? TaskId { get; set; }

    public TenantId? TenantId { get; set; }

    public ChannelId? ChannelId { get; set; }

    public string? ReleaseVersion { get; set; }

    public DateTimeOffset Created { get; set; }

    public DateTimeOffset QueueTime { get; set; }

    /// <summary>
    /// Null until the task starts; CompletedTime stays null until it finishes.
    /// </summary>
    public DateTimeOffset? StartTime { get; set; }

    public DateTimeOffset? CompletedTime { get; set; }

    public TaskState State { get; set; }

    public List<InterruptionType>? PendingInterruptionTypes { get; set; }

    public bool HasWarningsOrErrors { get; set; }

    public string? ErrorMessage { get; set; }

    public string? Duration { get; set; }

    public bool IsCurrent { get; set; }

    public bool IsPrevious { get; set; }

    public bool IsCompleted { get; set; }
}

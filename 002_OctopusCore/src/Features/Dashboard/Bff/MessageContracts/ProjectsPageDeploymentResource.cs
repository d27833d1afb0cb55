/*
 * Deployment details shown on the projects page: identifiers, release version, timing, task state
 * and error information.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts;

public class ProjectsPageDeploymentResource
{
    public DeploymentId DeploymentId { get; set; }
    public TenantId? TenantId { get; set; }
    public string ReleaseVersion { get; set; }
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset QueueTime { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? CompletedTime { get; set; }
    public TaskState State { get; set; }
    public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;
    /// <summary>
    /// Starts empty, so HasPendingInterruptions is false until interruption types are added. That
    /// flag is computed from this list's count rather than stored.
    /// </summary>
    public List<InterruptionType> PendingInterruptionTypes { get; set; } = new();
    public bool HasWarningsOrErrors { get; set; }
    public string ErrorMessage { get; set; }
    public string Duration { get; set; }
    public bool IsCompleted { get; set; }
}

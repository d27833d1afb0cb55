/*
 * Flat record of one deployment's task state for the projects page, with a duration helper and a
 * flag derived from pending interruptions.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Dashboard.Bff
{
    public class ProjectsPageDeployment
    {
        public ProjectId ProjectId { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public DeploymentId DeploymentId { get; set; }
        public TenantId TenantId { get; set; }
        public string ReleaseVersion { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset QueueTime { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }

        /// <summary>
        /// Measured from QueueTime, not StartTime, so time spent waiting in the queue counts.
        /// Example: queued at 10:00 and completed at 10:05 gives five minutes; still running with
        /// now at 10:07 gives seven.
        /// </summary>
        public TimeSpan GetDuration(DateTimeOffset now)
        {
            return CompletedTime == null
                ? now.Subtract(QueueTime)
                : CompletedTime.Value.Subtract(QueueTime);
        }

        public ServerTaskState State { get; set; }
        /// <summary>
        /// Starts empty, so HasPendingInterruptions is false until an interruption type is added.
        /// </summary>
        public List<InterruptionType> PendingInterruptionTypes { get; set; } = new();
        public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;
        public bool HasWarningsOrErrors { get; set; }
        public string ErrorMessage { get; set; }
    }
}

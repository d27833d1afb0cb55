/*
 * One deployment as shown on a dashboard: the project, environment, release, tenant, channel and
 * space it belongs to, plus its task, version, timings and state. CurrentOrPrevious holds one of
 * the one-letter codes at the bottom of the class, and the IsCurrent and IsPrevious flags are read
 * from it. GetDuration measures time since queueing, and Clone gives a copy with its own
 * interruption list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Dashboards
{
    public class DashboardItem : IId<DeploymentId>, ICanBePersisted, IMayHaveSpace
    {
        public DeploymentId Id { get; set; }

        public ProjectId? ProjectId { get; set; }

        public DeploymentEnvironmentId? EnvironmentId { get; set; }

        public ReleaseId? ReleaseId { get; set; }

        public TenantId? TenantId { get; set; }

        public string? TaskId { get; set; }

        public ChannelId? ChannelId { get; set; }
        public SpaceId? SpaceId { get; set; }

        public string? Version { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset QueueTime { get; set; }

        public DateTimeOffset? StartTime { get; set; }

        public DateTimeOffset? CompletedTime { get; set; }

        public ServerTaskState State { get; set; }

        public bool IsCompleted => State.IsCompleted();
        public bool IsCurrent => CurrentOrPrevious == Current;
        public bool IsPrevious => CurrentOrPrevious == Previous;
        
        /// <summary>
        /// Holds Current, Previous or Archived; any other value, null included, leaves both
        /// IsCurrent and IsPrevious false.
        /// </summary>
        public string? CurrentOrPrevious { get; set; }

        public List<InterruptionType>? PendingInterruptionTypes { get; set; }
        /// <summary>
        /// Needs PendingInterruptionTypes set; true once the list holds at least one entry.
        /// </summary>
        public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;
        public bool HasWarningsOrErrors { get; set; }
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Measures from QueueTime, not StartTime, so time spent queued counts. Queued at 10:00 and
        /// still running at 10:05 gives 5 minutes; completed at 10:03 gives 3 minutes whatever now
        /// is.
        /// </summary>
        public TimeSpan GetDuration(DateTimeOffset now) =>
            CompletedTime == null
                ? now.Subtract(QueueTime)
                : CompletedTime.Value.Subtract(QueueTime);

        /// <summary>
        /// Every settable property is carried over. The interruption list is copied with ToList, so
        /// changing the clone's list leaves this item's list alone; the list must not be null here.
        /// </summary>
        public DashboardItem Clone()
        {
            return new DashboardItem
            {
                Id = this.Id,
                ProjectId = this.ProjectId,
                EnvironmentId = this.EnvironmentId,
                ReleaseId = this.ReleaseId,
                TenantId = this.TenantId,
                TaskId = this.TaskId,
                ChannelId = this.ChannelId,
                Version = this.Version,
                Created = this.Created,
                QueueTime = this.QueueTime,
                StartTime = this.StartTime,
                CompletedTime = this.CompletedTime,
                State = this.State,
                HasWarningsOrErrors = this.HasWarningsOrErrors,
                ErrorMessage = this.ErrorMessage,
                CurrentOrPrevious = this.CurrentOrPrevious,
                SpaceId = this.SpaceId,
                PendingInterruptionTypes = this.PendingInterruptionTypes.ToList()
            };
        }

        public const string Current = "C";
        public const string Previous = "P";
        public const string Archived = "A";
    }
}

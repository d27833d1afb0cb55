/*
 * One runbook run as shown on a runbooks dashboard: the project, runbook and snapshot,
 * environment, tenant, space and task, who ran it, its timings and state, and an optional Git
 * reference. Unlike DashboardItem, its space can be changed through ChangeSpaceId. GetDuration
 * counts from queueing, and Clone returns a copy with its own Git reference and interruption list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Dashboards
{
    public class RunbooksDashboardItem : IId, ICanBePersisted, ICanChangeSpace
    {
        public string Id { get; set; }
        public ProjectId ProjectId { get; set; }
        public string RunbookId { get; set; }
        public string RunbookSnapshotId { get; set; }
        public string RunbookSnapshotName { get; set; }
        public string RunbookSnapshotNotes { get; set; }
        public string RunName { get ; set ; }
        public string RunBy { get; set; }
        
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public TenantId? TenantId { get; set; }
        public string TaskId { get; set; }
        public SpaceId SpaceId { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset QueueTime { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }
        public TaskState State { get; set; }
        public bool IsCompleted => State.IsCompleted();
        
        /// <summary>
        /// May be null; Clone keeps a null as null and otherwise builds a new reference with the
        /// same GitRef and GitCommit.
        /// </summary>
        public RunbooksDashboardItemGitReference GitReference { get; set; }
        
        public List<InterruptionType> PendingInterruptionTypes { get; set; }
        /// <summary>
        /// Like DashboardItem, this reads Count directly, so PendingInterruptionTypes must be set
        /// first.
        /// </summary>
        public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;

        public bool HasWarningsOrErrors { get; set; }
        public string ErrorMessage { get; set; }
        
        /// <summary>
        /// Only the space changes; no other value on the item is touched, so any ids tied to a
        /// space are left as they were.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Counts from QueueTime: queued at 09:00 and completed at 09:20 gives 20 minutes, and if
        /// CompletedTime is null the gap up to now is used instead.
        /// </summary>
        public TimeSpan GetDuration(DateTimeOffset now) =>
            CompletedTime == null
                ? now.Subtract(QueueTime)
                : CompletedTime.Value.Subtract(QueueTime);

        /// <summary>
        /// Copies all settable properties; GitReference and PendingInterruptionTypes are rebuilt as
        /// new objects, so edits to the copy's reference or list do not reach this item.
        /// </summary>
        public RunbooksDashboardItem Clone()
        {
            return new RunbooksDashboardItem
            {
                Id = this.Id,
                ProjectId = this.ProjectId,
                EnvironmentId = this.EnvironmentId,
                RunbookId = this.RunbookId,
                RunbookSnapshotId = this.RunbookSnapshotId,
                RunbookSnapshotName = this.RunbookSnapshotName,
                RunbookSnapshotNotes = this.RunbookSnapshotNotes,
                RunName = this.RunName,
                RunBy = this.RunBy,
                TenantId = this.TenantId,
                TaskId = this.TaskId,
                Created = this.Created,
                QueueTime = this.QueueTime,
                StartTime = this.StartTime,
                CompletedTime = this.CompletedTime,
                State = this.State,
                HasWarningsOrErrors = this.HasWarningsOrErrors,
                ErrorMessage = this.ErrorMessage,
                SpaceId = this.SpaceId,
                GitReference = GitReference != null
                    ? new RunbooksDashboardItemGitReference
                        {GitRef = GitReference.GitRef, GitCommit = GitReference.GitCommit}
                    : null,
                PendingInterruptionTypes = this.PendingInterruptionTypes.ToList()
            };
        }
        
    }

    /// <summary>
    /// GitRef and GitCommit pair kept with a runbook run; Clone copies both fields into a new
    /// instance.
    /// </summary>
    public class RunbooksDashboardItemGitReference
    {
        public string GitRef { get; set; }
        public string GitCommit { get; set; }
    }
}

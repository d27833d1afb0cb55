/*
 * Holds the long-lived summary of a runbook run as a flat record with its own key. The main
 * constructor copies ids and display names from the run, project, tenant, runbook, snapshot and
 * environment, and timing and state from the server task, so a history row can be read without
 * loading those records. Auditing is skipped for this type.
 */
using System;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using RunbookRunId = CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunId;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Projects
{
    [SkipAutomaticAuditing]
    public class RunbookRunHistory : IId<RunbookRunId>, ICanBePersisted, ICanChangeSpace, IMayHaveSpace
    {
        [JsonConstructor]
        protected RunbookRunHistory() { }

        /// <summary>
        /// Creates an otherwise empty record tied only to a space.
        /// </summary>
        public RunbookRunHistory(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Copies values at construction time, so later renames of the project, environment or
        /// snapshot do not change this row.
        /// </summary>
        public RunbookRunHistory(
            RunbookRun runbookRun,
            Project project,
            Tenant tenant,
            RunbookIdentifier runbookId,
            string runbookName,
            RunbookSnapshot runbookSnapshot,
            DeploymentEnvironmentBase environment,
            ServerTask serverTask)
        {
            SpaceId = runbookRun.SpaceId;
            Id = runbookRun.Id.ToRunbookRunId();
            RunbookRunName = runbookRun.Name;
            ProjectId = project.Id.ToProjectId();
            ProjectName = project.Name;
            ProjectSlug = project.Slug;
            // With no tenant, both TenantId and TenantName stay null.
            TenantId = tenant?.Id.ToTenantId();
            TenantName = tenant?.Name;
            // The runbook id and name are passed in separately rather than read from the run.
            RunbookId = runbookId.ToLegacyStringId();
            RunbookName = runbookName;
            EnvironmentId = environment.Id.ToDeploymentEnvironmentId();
            EnvironmentName = environment.Name;
            RunbookSnapshotId = runbookSnapshot.Id;
            RunbookSnapshotName = runbookSnapshot.Name;
            TaskId = serverTask.Id;
            TaskState = serverTask.State;
            Created = runbookRun.Created;
            QueueTime = serverTask.QueueTime;
            StartTime = serverTask.StartTime;
            CompletedTime = serverTask.CompletedTime;
            // Measured from queue time, so it includes waiting before start, and the cast
            // truncates the fraction. For example, queued at 10:00:00 and completed at 10:02:30.8
            // gives 150. It stays null until the task has a completion time.
            DurationSeconds = serverTask.CompletedTime is not null
                ? (int?)(serverTask.CompletedTime - serverTask.QueueTime)?.TotalSeconds
                : null;
            DeployedBy = runbookRun.DeployedBy;
            IsPublished = runbookRun.IsPublished;
        }

        public RunbookRunId Id { get; set; }
        public string RunbookRunName { get; set; }
        public ProjectId ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectSlug { get; set; }
        public TenantId TenantId { get; set; }
        public string TenantName { get; set; }
        public string RunbookId { get; set; }
        public string RunbookName { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public string EnvironmentName { get; set; }
        public string RunbookSnapshotId { get; set; }
        public string RunbookSnapshotName { get; set; }
        public string TaskId { get; set; }
        public ServerTaskState TaskState { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset QueueTime { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }
        public int? DurationSeconds { get; set; }
        public string DeployedBy { get; set; }
        public bool IsPublished { get; set; }

        /// <summary>
        /// Only ChangeSpaceId changes this after construction.
        /// </summary>
        public SpaceId SpaceId { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
    }

    public class RunbookRunHistoryEntityTypeConfiguration : IEntityTypeConfiguration<RunbookRunHistory>
    {
        public void Configure(EntityTypeBuilder<RunbookRunHistory> builder)
        {
            // Id is the primary key.
            builder.HasKey(x => x.Id);
        }
    }
}

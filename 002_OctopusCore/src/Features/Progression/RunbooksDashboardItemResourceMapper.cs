/*
 * Converts a stored runbook dashboard item into the API resource. It copies the item's fields,
 * formats a duration measured against the injected clock, and attaches navigation links. The Git
 * reference is copied only when present. Most links are resolved under the item's own space, while
 * the task link uses the mixed-scope routes.
 */
using System;
using Serilog;
using Newtonsoft.Json;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Storage;
using Octopus.Data.Storage.User;
using CalvaDor.MessageContracts;
using Octopus.Shared.Util;
using Octopus.Time;
using Octopus.Versioning.Semver;
using Octopus.Core.Features.Spaces;

namespace Octopus.Core.Features.Progression
{
    public class RunbooksDashboardItemResourceMapper : IRunbooksDashboardItemResourceMapper
    {
        /// <summary>
        /// The clock supplies the current time used for duration, so a conversion can be tested
        /// with a fixed time.
        /// </summary>
        readonly IClock clock;

        public RunbooksDashboardItemResourceMapper(Octopus.Time.IClock clock)
        {
            this.clock = clock;
        }

        public RunbooksDashboardItemResource Convert(Octopus.Core.Model.Dashboards.RunbooksDashboardItem item)
        {
            // Space-scoped routes for the run, snapshot and tenant links; only the task link uses
            // a different route set.
            var routes = Route.Api.ForSpace(item.SpaceId);

            var resource = new RunbooksDashboardItemResource
            {
                Id = item.Id,
                RunbookId = item.RunbookId,
                TenantId = item.TenantId,
                CompletedTime = item.CompletedTime,
                Created = item.Created,
                Duration = item.GetDuration(clock.GetUtcTime()).FriendlyDuration(),
                EnvironmentId = item.EnvironmentId,
                ErrorMessage = item.ErrorMessage,
                HasWarningsOrErrors = item.HasWarningsOrErrors,
                ProjectId = item.ProjectId,
                QueueTime = item.QueueTime,
                StartTime = item.StartTime,
                RunbookSnapshotId = item.RunbookSnapshotId,
                RunbookSnapshotName = item.RunbookSnapshotName,
                RunbookSnapshotNotes = item.RunbookSnapshotNotes,
                RunName = item.RunName,
                RunBy = item.RunBy,
                IsCompleted = item.IsCompleted,
                State = item.State,
                TaskId = item.TaskId,
                GitReference = item.GitReference != null ? new()
                {
                    GitCommit = item.GitReference.GitCommit,
                    GitRef = item.GitReference.GitRef,
                } : null,
                PendingInterruptionTypes = item.PendingInterruptionTypes,
            };

            // Self points at the run itself. The RunbookSnapshot, Tenant and Task links are filled
            // from the item's snapshot, tenant and task ids, and the Task link comes from the
            // mixed-scope routes rather than the space routes.
            resource.Links = CalvaDor.MessageContracts.LinkCollection.Self(UrlTemplate.Resolve(routes.RunbookRuns.Get, new { id = item.Id }, false))
                .Add("RunbookSnapshot", UrlTemplate.Resolve(routes.RunbookSnapshots.Get, new { id = item.RunbookSnapshotId }, false))
                .Add("Tenant", UrlTemplate.Resolve(routes.Tenants.Get, new { id = item.TenantId }, false))
                .Add("Task", UrlTemplate.Resolve(Route.Api.ForMixed().Tasks.Get, new { id = item.TaskId }, false));

            return resource;
        }
    }
}

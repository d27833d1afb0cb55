/*
 * Turns a stored dashboard item into the API resource the dashboard returns. It copies the item's
 * fields one to one, formats a readable duration, and builds links to the item itself and to its
 * release, tenant and task. The only state is the four injected route objects, which supply the
 * URL templates for those links.
 */
using System;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Web.Routes.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Components
{
    public class DashboardItemConverter
    {
        /// <summary>
        /// These route objects are used only as sources of URL templates for the links, never to
        /// handle requests here.
        /// </summary>
        readonly DeploymentRoutes deploymentRoutes;
        readonly ReleaseRoutes releaseRoutes;
        readonly TenantRoutes tenantRoutes;
        readonly TaskRoutes taskRoutes;

        public DashboardItemConverter(DeploymentRoutes deploymentRoutes, ReleaseRoutes releaseRoutes, TenantRoutes tenantRoutes, TaskRoutes taskRoutes)
        {
            this.deploymentRoutes = deploymentRoutes;
            this.releaseRoutes = releaseRoutes;
            this.tenantRoutes = tenantRoutes;
            this.taskRoutes = taskRoutes;
        }

        /// <summary>
        /// Conversion is pure apart from the clock: the duration is measured against UtcNow at the
        /// moment of conversion, so converting the same unfinished item twice can give two
        /// different durations.
        /// </summary>
        public DashboardItemResource Convert(DashboardItem item)
        {
            // DeploymentId is filled from the item's own Id, and the Self link resolves that same
            // id against the deployment route. Release, Tenant and Task links are each resolved
            // from the matching id on the item.
            return new DashboardItemResource
            {
                Id = item.Id,
                TenantId = item.TenantId,
                CompletedTime = item.CompletedTime,
                Created = item.Created,
                DeploymentId = item.Id,
                Duration = Humanize.FriendlyDuration(item.GetDuration(DateTimeOffset.UtcNow)),
                EnvironmentId = item.EnvironmentId,
                ErrorMessage = item.ErrorMessage,
                HasPendingInterruptions = item.HasPendingInterruptions,
                HasWarningsOrErrors = item.HasWarningsOrErrors,
                IsCurrent = item.IsCurrent,
                IsPrevious = item.IsPrevious,
                ProjectId = item.ProjectId,
                QueueTime = item.QueueTime,
                StartTime = item.StartTime,
                ReleaseId = item.ReleaseId,
                ReleaseVersion = item.Version,
                IsCompleted = item.IsCompleted,
                State = item.State,
                TaskId = item.TaskId,
                ChannelId = item.ChannelId,
                Links = LinkCollection.Self(UrlTemplate.Resolve(deploymentRoutes.Get, new { id = item.Id }))
                    .Add("Release", UrlTemplate.Resolve(releaseRoutes.Get, new { id = item.ReleaseId }))
                    .Add("Tenant", UrlTemplate.Resolve(tenantRoutes.Get, new { id = item.TenantId }))
                    .Add("Task", UrlTemplate.Resolve(taskRoutes.Get, new { id = item.TaskId }))
            };
        }
    }
}

/*
 * Turns a stored dashboard item into the API resource shown on the dashboard. It copies the item's
 * fields, formats a duration against the injected clock, and attaches links to the deployment,
 * release, tenant and task.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Dashboard;

public class DashboardItemConverter : IDashboardItemResourceMapper
{
    readonly IClock clock;

    public DashboardItemConverter(IClock clock)
    {
        this.clock = clock;
    }

    /// <summary>
    /// Each call reads the clock once, so an item's duration is measured up to the moment of
    /// conversion. The space-scoped route factory is built from the item's own space.
    /// </summary>
    public DashboardItemResource Convert(DashboardItem item)
    {
        var routeFactory = Route.Api.ForSpace(item.SpaceId);
        // The item's Id fills both Id and DeploymentId, and its Version becomes ReleaseVersion.
        // State is translated to a task state by ToTaskState.
        var resource = new DashboardItemResource
        {
            Id = item.Id,
            TenantId = item.TenantId,
            CompletedTime = item.CompletedTime,
            Created = item.Created,
            DeploymentId = item.Id,
            Duration = item.GetDuration(clock.GetUtcTime()).FriendlyDuration(),
            EnvironmentId = item.EnvironmentId,
            ErrorMessage = item.ErrorMessage,
            HasWarningsOrErrors = item.HasWarningsOrErrors,
            IsCurrent = item.IsCurrent,
            IsPrevious = item.IsPrevious,
            ProjectId = item.ProjectId,
            QueueTime = item.QueueTime,
            StartTime = item.StartTime,
            ReleaseId = item.ReleaseId,
            ReleaseVersion = item.Version,
            IsCompleted = item.IsCompleted,
            State = item.State.ToTaskState(),
            TaskId = item.TaskId,
            ChannelId = item.ChannelId,
            PendingInterruptionTypes = item.PendingInterruptionTypes
        };

        // The deployment, release and tenant links resolve through the item's space factory. The
        // Task link is resolved from Route.Api.ForMixed() instead.
        resource.Links =
            LinkCollection.Self(UrlTemplate.Resolve(routeFactory.Deployments.Get, new { deploymentId = item.Id}))
                .Add("Release", UrlTemplate.Resolve(routeFactory.Releases.Get, new { releaseId = item.ReleaseId }))
                .Add("Tenant", UrlTemplate.Resolve(routeFactory.Tenants.Get, new { tenantId = item.TenantId}))
                .Add("Task", UrlTemplate.Resolve(Route.Api.ForMixed().Tasks.Get, new { taskId = item.TaskId}));

        return resource;
    }
}

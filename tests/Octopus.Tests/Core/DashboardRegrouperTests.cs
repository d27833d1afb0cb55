/*
 * Checks how DashboardRegrouper picks the latest current deployment for each group of environment,
 * project and tenant, optionally split by channel. When asked, it also picks the previous
 * successful deployment. All items share one environment and project with no tenant, and their
 * order in time comes only from the minute offset.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Tests.Core;

public class DashboardRegrouperTests
{
    static readonly DateTimeOffset T0 = new(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Queue and start times are T0 plus the given minutes, and an item that has not started has no
    /// start time. The mark goes into CurrentOrPrevious.
    /// </summary>
    static DashboardItem Item(string id, string channel, string mark, ServerTaskState state, int minutes, bool started = true) => new()
    {
        Id = new DeploymentId(id),
        EnvironmentId = new DeploymentEnvironmentId("Environments-1"),
        ProjectId = new ProjectId("Projects-1"),
        ChannelId = new ChannelId(channel),
        CurrentOrPrevious = mark,
        State = state,
        QueueTime = T0.AddMinutes(minutes),
        StartTime = started ? T0.AddMinutes(minutes) : null,
        PendingInterruptionTypes = new(),
    };

    [Fact]
    public void Latest_is_the_newest_current_item_and_previous_is_a_P_marked_copy_of_the_newest_other_success()
    {
        var oldSuccess = Item("Deployments-1", "Channels-1", "C", ServerTaskState.Success, 0);
        var newerSuccess = Item("Deployments-2", "Channels-1", "C", ServerTaskState.Success, 10);
        var newestFailed = Item("Deployments-3", "Channels-1", "C", ServerTaskState.Failed, 20);
        var queuedArchived = Item("Deployments-4", "Channels-1", "A", ServerTaskState.Queued, 30, started: false);

        // Deployments-3 is the newest "C" item, so it is returned as is even though it failed, and
        // the newer queued "A" item is not chosen. Deployments-2 is the newest success other than
        // the latest, so a copy of it is returned as the previous one, marked "P". Deployments-1
        // is dropped.
        var result = DashboardRegrouper.RegroupByEnvironmentProjectAndTenant(new[] { oldSuccess, newerSuccess, newestFailed, queuedArchived }, includePrevious: true).ToArray();

        Assert.Equal(2, result.Length);
        Assert.Same(newestFailed, result[0]);
        Assert.Equal("Deployments-2", result[1].Id.Value);
        Assert.Equal("P", result[1].CurrentOrPrevious);
        Assert.Equal("C", newerSuccess.CurrentOrPrevious); // the cached item keeps its mark
    }

    [Fact]
    public void Channel_grouping_gives_each_channel_its_own_latest_and_no_previous_unless_asked()
    {
        var items = new[]
        {
            Item("Deployments-1", "Channels-1", "C", ServerTaskState.Success, 0),
            Item("Deployments-2", "Channels-2", "C", ServerTaskState.Success, 10),
        };

        // Channel grouping keeps one latest item per channel, so both deployments appear. Without
        // it the two share a group and only the later Deployments-2 remains. Order across groups
        // is not fixed, hence the sort.
        var byChannel = DashboardRegrouper.RegroupByEnvironmentProjectTenantAndChannel(items, includePrevious: false).Select(i => i.Id.Value);
        var byTenant = DashboardRegrouper.RegroupByEnvironmentProjectAndTenant(items, includePrevious: false).Select(i => i.Id.Value);

        Assert.Equal(new[] { "Deployments-1", "Deployments-2" }, byChannel.OrderBy(x => x));
        Assert.Equal(new[] { "Deployments-2" }, byTenant);
    }
}

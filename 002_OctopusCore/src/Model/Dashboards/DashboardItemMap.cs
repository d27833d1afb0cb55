/*
 * Maps DashboardItem as a Nevermore projection. Its columns tie a release, task, channel and
 * tenant to a project and environment, and carry the task's timing, state and outcome flags.
 */
using Nevermore;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Dashboards
{
    public class DashboardItemMap : DocumentMap<DashboardItem>
    {
        public DashboardItemMap()
        {
            IsProjection = true;

            Column(m => m.ProjectId);
            Column(m => m.EnvironmentId);
            Column(m => m.ReleaseId);
            Column(m => m.TenantId);
            Column(m => m.TaskId);
            Column(m => m.ChannelId);
            Column(m => m.SpaceId);

            // The columns from Version on describe the deployment task: its timestamps, State,
            // interruption and warning flags, error text and CurrentOrPrevious.
            Column(m => m.Version);
            Column(m => m.Created);
            Column(m => m.QueueTime);
            Column(m => m.StartTime);
            Column(m => m.CompletedTime);
            Column(m => m.State);
            Column(m => m.HasPendingInterruptions);
            Column(m => m.HasWarningsOrErrors);
            Column(m => m.ErrorMessage);
            Column(m => m.CurrentOrPrevious);
        }
    }
}

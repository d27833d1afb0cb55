/*
 * Maps deployment summaries as a projection, reading the deployment, creation time, environment,
 * release, tenant and task-state columns.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Lifecycles
{
    public class DeploymentSummaryMap : DocumentMap<DeploymentSummary>
    {
        public DeploymentSummaryMap()
        {
            IsProjection = true;
            Column(x => x.DeploymentId);
            Column(x => x.Created);
            Column(x => x.EnvironmentId);
            Column(x => x.ReleaseId);
            Column(x => x.TenantId);
            Column(x => x.TaskState);
        }
    }
}

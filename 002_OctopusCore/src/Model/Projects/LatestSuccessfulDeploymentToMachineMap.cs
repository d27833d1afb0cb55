/*
 * Projection map for LatestSuccessfulDeploymentToMachine, exposing Id together with project,
 * release, environment, tenant, space and machine columns.
 */
using Nevermore.Mapping;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Model.Projects
{
    public class LatestSuccessfulDeploymentToMachineMap : DocumentMap<LatestSuccessfulDeploymentToMachine>
    {
        public LatestSuccessfulDeploymentToMachineMap()
        {
            IsProjection = true;

            Column(m => m.Id);
            Column(m => m.ProjectId);
            Column(m => m.ReleaseId);
            Column(m => m.EnvironmentId);
            Column(m => m.TenantId);
            Column(m => m.SpaceId);
            Column(m => m.MachineId);
        }
    }
}

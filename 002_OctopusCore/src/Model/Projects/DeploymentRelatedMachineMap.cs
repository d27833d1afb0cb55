/*
 * Maps deployment-to-machine link rows, which have only DeploymentId and MachineId columns and are
 * excluded from audit.
 */
using Nevermore.Mapping;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Model.Projects
{
    [DocumentTypeAuditFilter(Enabled = false)]
    public class DeploymentRelatedMachineMap : DocumentMap<DeploymentRelatedMachine>
    {
        public DeploymentRelatedMachineMap()
        {
            Column(m => m.DeploymentId);
            Column(m => m.MachineId);
        }
    }
}

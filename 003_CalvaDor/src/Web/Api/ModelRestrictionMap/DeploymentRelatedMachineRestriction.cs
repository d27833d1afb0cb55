/*
 * Registers NoRestrictions for DeploymentRelatedMachine, adding no scope properties or permission
 * requirements in this map.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeploymentRelatedMachineRestriction : DocumentRestrictions<DeploymentRelatedMachine>
    {
        public DeploymentRelatedMachineRestriction()
        {
            Add<NoRestrictions<DeploymentRelatedMachine>>();
        }
    }
}

/*
 * Registers only ShouldNeverExecuteRestriction for DeploymentStep, with no scope properties or
 * permission slots defined in this map.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeploymentStepRestriction : DocumentRestrictions<DeploymentStep>
    {
        public DeploymentStepRestriction()
        {
            Add<ShouldNeverExecuteRestriction<DeploymentStep>>();
        }
    }
}

/*
 * Registers only ShouldNeverExecuteRestriction for DeploymentAction, matching the maps for
 * deployment steps, channel version rules and document type documents.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeploymentActionRestriction : DocumentRestrictions<DeploymentAction>
    {
        public DeploymentActionRestriction()
        {
            Add<ShouldNeverExecuteRestriction<DeploymentAction>>();
        }
    }
}

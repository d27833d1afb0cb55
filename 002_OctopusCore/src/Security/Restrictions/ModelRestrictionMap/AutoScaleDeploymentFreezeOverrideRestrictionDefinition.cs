/*
 * Lets holders of DeploymentFreezeAdminister view AutoScaleDeploymentFreezeOverride system
 * documents while edit, create and delete are marked system-only.
 */
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class AutoScaleDeploymentFreezeOverrideRestrictionDefinition : SystemDocumentRestrictionDefinition<AutoScaleDeploymentFreezeOverride, DeploymentFreezeOverrideId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<AutoScaleDeploymentFreezeOverride, DeploymentFreezeOverrideId> restrictionBuilder)
        {
            // The system builder's conventional restriction takes no scoping argument, unlike the
            // space definitions above, so the view permission is checked without project or
            // environment scope.
            return restrictionBuilder.AddConventionalRestriction(convention => convention
                .View(Permission.DeploymentFreezeAdminister)
                .OnlySystemCanEdit()
                .OnlySystemCanCreate()
                .OnlySystemCanDelete());
        }
    }
}

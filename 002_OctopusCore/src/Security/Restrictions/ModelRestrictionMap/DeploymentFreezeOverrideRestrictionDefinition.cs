/*
 * Defines access rules for deployment freeze overrides of any subtype, stored at system level
 * rather than in a space. A single conventional restriction requires the same freeze
 * administration permission for viewing, editing, creating and deleting.
 */
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class DeploymentFreezeOverrideRestrictionDefinition<TOverride>: SystemDocumentRestrictionDefinition<TOverride, DeploymentFreezeOverrideId> where TOverride : DeploymentFreezeOverride
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TOverride, DeploymentFreezeOverrideId> restrictionBuilder)
        {
            // Unlike the space-level definitions, no scoping lambda is passed here.
            return restrictionBuilder
                .AddConventionalRestriction(
                    convention => convention.View(Permission.DeploymentFreezeAdminister)
                        .Edit(Permission.DeploymentFreezeAdminister)
                        .Create(Permission.DeploymentFreezeAdminister)
                        .Delete(Permission.DeploymentFreezeAdminister));
        }
    }
}

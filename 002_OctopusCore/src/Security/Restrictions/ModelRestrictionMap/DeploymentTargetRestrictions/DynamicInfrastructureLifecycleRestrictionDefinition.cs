/*
 * Registers DynamicInfrastructureLifecycle documents, keyed by DynamicInfrastructureLifecycleId,
 * as space documents with no restrictions. The restriction map therefore knows about the type but
 * adds no permission checks to it.
 */
using Octopus.Core.Model.DynamicInfrastructure;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DeploymentTargetRestrictions
{
    public class DynamicInfrastructureLifecycleRestrictionDefinition : SpaceDocumentRestrictionDefinition<DynamicInfrastructureLifecycle, DynamicInfrastructureLifecycleId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DynamicInfrastructureLifecycle, DynamicInfrastructureLifecycleId> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}

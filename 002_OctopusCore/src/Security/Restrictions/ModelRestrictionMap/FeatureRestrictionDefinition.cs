/*
 * Configures feature toggles as space-scoped documents with no restrictions, so
 * ConfigureRestriction simply returns the builder's completed no-restriction setup.
 */
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Model.FeatureToggles;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class FeatureRestrictionDefinition
        : SpaceDocumentRestrictionDefinition<FeatureToggle, FeatureToggleId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<FeatureToggle, FeatureToggleId> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}

/*
 * Registers DeploymentTargetMetadataInspection documents, keyed by
 * DeploymentTargetMetadataInspectionId, as space documents with no restrictions. The restriction
 * map therefore knows about the type but adds no permission checks to it.
 */
using Octopus.Core.Model.Machines.DeploymentTargets.Licensing;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DeploymentTargetRestrictions
{
    public class DeploymentTargetMetadataInspectionRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentTargetMetadataInspection, DeploymentTargetMetadataInspectionId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentTargetMetadataInspection, DeploymentTargetMetadataInspectionId> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}

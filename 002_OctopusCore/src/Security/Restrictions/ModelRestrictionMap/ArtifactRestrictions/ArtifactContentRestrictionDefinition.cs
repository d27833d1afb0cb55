/*
 * Registers the restriction rules for ArtifactContent documents in a space by attaching one custom
 * restriction, which checks an artifact's project, environment and tenant scope against the view
 * and edit permissions.
 */
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArtifactRestrictions
{
    public class ArtifactContentRestrictionDefinition : SpaceDocumentRestrictionDefinition<ArtifactContent, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ArtifactContent, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<RequireSpaceWidePermissionsForAnyNullArtifactContentScopes>();
        }
    }
}

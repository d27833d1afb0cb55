/*
 * Controls deployment target tags in a space. TargetTagView allows viewing, and the single
 * TargetTagAdminister permission covers edit, create and delete.
 */
using Octopus.Core.Model.DeploymentTargetTags;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentTargetTagRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentTargetTag, DeploymentTargetTagId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentTargetTag, DeploymentTargetTagId> restrictionBuilder)
    {
        // NotScoped takes no project, environment or tenant value from the tag, so every check
        // rests on the permissions alone.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions =>
                    conventions.View(Permission.TargetTagView)
                        .Edit(Permission.TargetTagAdminister)
                        .Create(Permission.TargetTagAdminister)
                        .Delete(Permission.TargetTagAdminister),
                scoping => scoping.NotScoped());
    }
}

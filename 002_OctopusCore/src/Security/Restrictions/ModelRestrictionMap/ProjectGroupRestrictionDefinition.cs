/*
 * Combines two rules for project groups in a space. A rule scoped to the group's own Id covers
 * viewing, editing and deleting. An unscoped rule requires ProjectGroupCreate, and it applies to
 * creation only.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectGroupRestrictionDefinition : SpaceDocumentRestrictionDefinition<ProjectGroup, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ProjectGroup, string> restrictionBuilder)
    {
        // Each rule leaves open precisely the actions the other checks, so every action meets
        // exactly one permission.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.ProjectGroupView).Edit(Permission.ProjectGroupEdit).CreateIsUnrestricted().Delete(Permission.ProjectGroupDelete),
                scoping => scoping.ProjectGroup(m => m.Id))
            .And().AddConventionalRestriction(
                conventions => conventions.ViewIsUnrestricted().EditIsUnrestricted().Create(Permission.ProjectGroupCreate).DeleteIsUnrestricted(),
                scoping => scoping.NotScoped());
    }
}

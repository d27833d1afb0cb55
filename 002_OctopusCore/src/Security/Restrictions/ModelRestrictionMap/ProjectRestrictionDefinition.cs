/*
 * Guards projects in a space with two rules. ProjectView, ProjectEdit and ProjectDelete are scoped
 * to the project's own Id, and access can also be gained through tenants. Creating requires
 * ProjectCreate scoped to the project group the project sits in.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectRestrictionDefinition : SpaceDocumentRestrictionDefinition<Project, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Project, string> restrictionBuilder)
    {
        // Each rule leaves unrestricted the actions the other decides, so every action is checked
        // by one permission.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.ProjectView).Edit(Permission.ProjectEdit).CreateIsUnrestricted().Delete(Permission.ProjectDelete),
                scoping => scoping.Project(m => m.Id).GainAccessToProjectsViaTenants())
            .And().AddConventionalRestriction(
                conventions => conventions.ViewIsUnrestricted().EditIsUnrestricted().Create(Permission.ProjectCreate).DeleteIsUnrestricted(),
                scoping => scoping.ProjectGroup(m => m.ProjectGroupId));
    }
}

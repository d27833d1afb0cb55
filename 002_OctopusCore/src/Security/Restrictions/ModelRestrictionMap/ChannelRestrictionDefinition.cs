/*
 * Guards project channels in a space with process permissions, scoped by the owning project.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ChannelRestrictionDefinition : SpaceDocumentRestrictionDefinition<Channel, string>
{
    protected override IConfigurationComplete ConfigureRestriction(
        ISpaceRestrictionBuilder<Channel, string> restrictionBuilder)
    {
        // Create and delete reuse ProcessEdit, so editing a project's process also covers adding
        // or removing its channels; project access may also come through tenants.
        return restrictionBuilder.AddConventionalRestriction(
            conventions =>
                conventions.View(Permission.ProcessView)
                    .Edit(Permission.ProcessEdit)
                    .Create(Permission.ProcessEdit)
                    .Delete(Permission.ProcessEdit),
            scoping => scoping.Project(p => p.ProjectId).GainAccessToProjectsViaTenants());
    }
}

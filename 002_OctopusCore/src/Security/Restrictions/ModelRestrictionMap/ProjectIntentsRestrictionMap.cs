/*
 * Guards project intents through the project they belong to. Viewing, editing and deleting need
 * the matching project permission scoped to ProjectId, with tenant-based access also honoured.
 * Creation needs ProjectCreate scoped to the intents' project group.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Features.Contracts;
using Octopus.Core.Model.ProjectIntents;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectIntentsRestrictionMap : SpaceDocumentRestrictionDefinition<ProjectIntents, ProjectIntentsId>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISpaceRestrictionBuilder<ProjectIntents, ProjectIntentsId> restrictionBuilder)
    {
        // The create rule reads ProjectGroupId.Value, so it expects intents to carry a project
        // group Id whenever that rule is evaluated.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.ProjectView).Edit(Permission.ProjectEdit).CreateIsUnrestricted().Delete(Permission.ProjectDelete),
                scoping => scoping.Project(m => m.ProjectId).GainAccessToProjectsViaTenants())
            .And().AddConventionalRestriction(
                conventions => conventions.ViewIsUnrestricted().EditIsUnrestricted().Create(Permission.ProjectCreate).DeleteIsUnrestricted(),
                scoping => scoping.ProjectGroup(m => m.ProjectGroupId.Value));
    }
}

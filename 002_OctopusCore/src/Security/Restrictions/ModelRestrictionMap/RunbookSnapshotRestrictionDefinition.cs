/*
 * Maps runbook snapshots, keyed by string id, onto runbook permissions. Viewing needs RunbookView,
 * and editing, creating and deleting need RunbookEdit, the same permission that lets RunbookRun
 * creation skip the snapshot checks.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookSnapshotRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbookSnapshot, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbookSnapshot, string> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(
                conventions => conventions
                    .View(Permission.RunbookView)
                    .Edit(Permission.RunbookEdit)
                    .Create(Permission.RunbookEdit)
                    .Delete(Permission.RunbookEdit),
                scoping => scoping
                    .Project(m => m.ProjectId)
                    .GainAccessToProjectsViaTenants()
            );
    }
}

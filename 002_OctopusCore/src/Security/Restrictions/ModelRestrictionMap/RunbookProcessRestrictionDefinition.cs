/*
 * Maps runbook process documents, keyed by RunbookProcessIdentifier, onto runbook permissions.
 * Viewing needs RunbookView, while editing, creating and deleting all need RunbookEdit.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookProcessRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbookProcess, RunbookProcessIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbookProcess, RunbookProcessIdentifier> restrictionBuilder)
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

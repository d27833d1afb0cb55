/*
 * Maps runbook documents, keyed by RunbookIdentifier, onto runbook permissions. Viewing needs
 * RunbookView, while editing, creating and deleting all need RunbookEdit.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookRestrictionDefinition : SpaceDocumentRestrictionDefinition<Runbook, RunbookIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Runbook, RunbookIdentifier> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(
                convention => convention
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

/*
 * Controls access to runbook webhook triggers by chaining a custom environments restriction with
 * conventional rules. Those rules require TriggerView, TriggerEdit, TriggerCreate and
 * TriggerDelete for the matching actions.
 */
using Octopus.Core.Model.WebhookTriggers;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.WebhookTriggers;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class RunbookWebhookTriggerRestrictionDefinition : SpaceDocumentRestrictionDefinition<RunbookWebhookTrigger, RunbookWebhookTriggerId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RunbookWebhookTrigger, RunbookWebhookTriggerId> restrictionBuilder)
        => restrictionBuilder.AddCustomRestriction<RunbookWebhookTriggerEnvironmentsRestriction>()
            .And()
            .AddConventionalRestriction(
                convention => convention.View(Permission.TriggerView).Edit(Permission.TriggerEdit).Create(Permission.TriggerCreate).Delete(Permission.TriggerDelete),
                scoping => scoping.Project(t => t.ProjectId)
            );
}

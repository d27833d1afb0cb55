/*
 * Guards process template shares at the system level, keyed by ProcessTemplateShareId.
 * PlatformHubView permits viewing, and PlatformHubEdit permits editing, creating and deleting. No
 * space, project or environment scope is applied.
 */
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProcessTemplateShareRestrictionDefinition : SystemDocumentRestrictionDefinition<ProcessTemplateShare, ProcessTemplateShareId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ProcessTemplateShare, ProcessTemplateShareId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
    }
}

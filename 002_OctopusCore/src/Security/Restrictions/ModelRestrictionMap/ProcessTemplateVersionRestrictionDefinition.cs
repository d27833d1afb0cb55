/*
 * Controls process template versions keyed by ProcessTemplateVersionId. Viewing needs
 * PlatformHubView, and editing or creating a version needs PlatformHubEdit. Deleting a version is
 * left to the system alone, and no user permission allows it.
 */
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProcessTemplateVersionRestrictionDefinition : SystemDocumentRestrictionDefinition<ProcessTemplateVersion, ProcessTemplateVersionId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ProcessTemplateVersion, ProcessTemplateVersionId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).OnlySystemCanDelete());
    }
}

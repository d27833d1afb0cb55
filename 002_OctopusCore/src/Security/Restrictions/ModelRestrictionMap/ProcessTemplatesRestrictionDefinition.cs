/*
 * Guards process templates, keyed by ProcessTemplateIdentifier, at the system level.
 * PlatformHubView grants viewing, and a single permission, PlatformHubEdit, governs editing,
 * creating and deleting.
 */
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProcessTemplatesRestrictionDefinition : SystemDocumentRestrictionDefinition<ProcessTemplate, ProcessTemplateIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ProcessTemplate, ProcessTemplateIdentifier> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
    }
}

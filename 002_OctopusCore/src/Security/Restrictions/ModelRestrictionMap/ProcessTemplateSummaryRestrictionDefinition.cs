/*
 * Makes process template summaries read-only for users. PlatformHubView grants viewing, while
 * editing, creating and deleting are all reserved for the system.
 */
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProcessTemplateSummaryRestrictionDefinition : SystemDocumentRestrictionDefinition<ProcessTemplateSummary, ProcessTemplateIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ProcessTemplateSummary, ProcessTemplateIdentifier> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions.View(Permission.PlatformHubView).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete());
    }
}

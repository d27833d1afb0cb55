/*
 * Governs the sensitive parameter values of process templates. PlatformHubView holders may see
 * them, and PlatformHubEdit holders may add new ones. Editing and deleting existing values are
 * reserved for the system.
 */
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProcessTemplateSensitiveParameterValueRestrictionDefinition : SystemDocumentRestrictionDefinition<ProcessTemplateSensitiveParameterValue, ProcessTemplateSensitiveParameterValueId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ProcessTemplateSensitiveParameterValue, ProcessTemplateSensitiveParameterValueId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions.View(Permission.PlatformHubView).OnlySystemCanEdit().Create(Permission.PlatformHubEdit).OnlySystemCanDelete());
    }
}

/*
 * Controls system-level project templates. PlatformHubView grants viewing, and PlatformHubEdit is
 * the single permission behind editing, creating and deleting them.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectTemplateRestrictionDefinition : SystemDocumentRestrictionDefinition<ProjectTemplate, ProjectTemplateIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISystemRestrictionBuilder<ProjectTemplate, ProjectTemplateIdentifier> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                convention => convention.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
    }
}

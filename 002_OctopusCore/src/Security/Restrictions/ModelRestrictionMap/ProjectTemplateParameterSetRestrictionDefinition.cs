/*
 * Guards project template parameter sets, keyed by ProjectTemplateParameterSetIdentifier. Reading
 * them needs PlatformHubView, and every change, whether edit, create or delete, needs
 * PlatformHubEdit.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectTemplateParameterSetRestrictionDefinition : SystemDocumentRestrictionDefinition<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISystemRestrictionBuilder<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                convention => convention.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
    }
}

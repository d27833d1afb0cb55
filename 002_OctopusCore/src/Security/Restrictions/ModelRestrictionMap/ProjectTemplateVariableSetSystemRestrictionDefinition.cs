/*
 * Controls access to project template variable sets through Platform Hub permissions: viewing
 * needs PlatformHubView, while editing, creating and deleting all need PlatformHubEdit.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectTemplateVariableSetSystemRestrictionDefinition :
    SystemDocumentRestrictionDefinition<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier>
{
    /// <summary>
    /// The rules match the other project template definitions, so changing the permissions here
    /// alone makes variable sets behave differently from shares and versions.
    /// </summary>
    protected override IConfigurationComplete ConfigureRestriction(
        ISystemRestrictionBuilder<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> restrictionBuilder)
    {
        return restrictionBuilder.AddConventionalRestriction(convention =>
            convention
                .View(Permission.PlatformHubView)
                .Edit(Permission.PlatformHubEdit)
                .Create(Permission.PlatformHubEdit)
                .Delete(Permission.PlatformHubEdit)
        );
    }
}

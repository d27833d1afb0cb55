/*
 * Controls access to project template variables at system level rather than per space: viewing
 * needs PlatformHubView, while editing, creating and deleting all need PlatformHubEdit.
 */
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ProjectTemplateVariablesSystemRestrictionDefinition : SystemDocumentRestrictionDefinition<ProjectTemplateVariables, ProjectTemplateVariablesIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ProjectTemplateVariables, ProjectTemplateVariablesIdentifier> restrictionBuilder)
        {
            // Create and Delete reuse the edit permission, so one permission grants all three
            // changes.
            return restrictionBuilder.AddConventionalRestriction(convention => convention.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit)
                .Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
        }
    }
}

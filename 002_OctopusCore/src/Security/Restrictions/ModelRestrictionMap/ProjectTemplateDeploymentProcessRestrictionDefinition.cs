/*
 * Protects project template deployment processes as system-level documents. PlatformHubView is
 * needed to view them. PlatformHubEdit covers editing, creating and deleting, without any space,
 * project or environment scoping.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectTemplateDeploymentProcessRestrictionDefinition : SystemDocumentRestrictionDefinition<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISystemRestrictionBuilder<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                convention => convention.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
    }
}

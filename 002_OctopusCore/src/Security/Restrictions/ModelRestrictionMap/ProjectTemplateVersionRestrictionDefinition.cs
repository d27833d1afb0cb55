/*
 * Controls access to project template versions through Platform Hub permissions: viewing needs
 * PlatformHubView, while editing, creating and deleting all need PlatformHubEdit.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectTemplateVersionRestrictionDefinition : SystemDocumentRestrictionDefinition<ProjectTemplateVersion, ProjectTemplateVersionId>
    {
        /// <summary>
        /// No scoping lambda is passed to the conventional restriction, so a version is checked
        /// against the Platform Hub permissions alone.
        /// </summary>
        protected override IConfigurationComplete ConfigureRestriction(
            ISystemRestrictionBuilder<ProjectTemplateVersion, ProjectTemplateVersionId> restrictionBuilder) =>
            restrictionBuilder.AddConventionalRestriction(conventions =>
                conventions
                    .View(Permission.PlatformHubView)
                    .Edit(Permission.PlatformHubEdit)
                    .Create(Permission.PlatformHubEdit)
                    .Delete(Permission.PlatformHubEdit)
            );
    }

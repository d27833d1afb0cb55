/*
 * Controls access to project template shares through Platform Hub permissions: viewing needs
 * PlatformHubView, while editing, creating and deleting all need PlatformHubEdit.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ProjectTemplateShareRestrictionDefinition : SystemDocumentRestrictionDefinition<ProjectTemplateShare, ProjectTemplateShareId>
    {
        /// <summary>
        /// No scoping lambda is passed to the conventional restriction, so these checks rest on the
        /// Platform Hub permissions alone.
        /// </summary>
        protected override IConfigurationComplete ConfigureRestriction(
            ISystemRestrictionBuilder<ProjectTemplateShare, ProjectTemplateShareId> restrictionBuilder) =>
            restrictionBuilder.AddConventionalRestriction(conventions =>
                conventions
                    .View(Permission.PlatformHubView)
                    .Edit(Permission.PlatformHubEdit)
                    .Create(Permission.PlatformHubEdit)
                    .Delete(Permission.PlatformHubEdit)
            );
    }

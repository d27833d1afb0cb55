/*
 * Works like the project context but for a project template, identified by its slug and with no
 * space id. A factory builds one from a migration context.
 */
using Octopus.Core.Git.Schema;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Git;

public record ProjectTemplateGitDocumentContext : GitDocumentContext
{
    public ProjectTemplateGitDocumentContext(ProjectTemplateSlug ProjectTemplateSlug, GitPersistenceSettings PersistenceSettings)
        : base(ProjectTemplateSlug, PersistenceSettings)
    {
        this.ProjectTemplateSlug = ProjectTemplateSlug;
    }

    public ProjectTemplateSlug ProjectTemplateSlug { get; init; }

    /// <summary>
    /// Reads only the template slug and settings from the migration context, whereas the project
    /// variant reads ProjectId and SpaceId.
    /// </summary>
    public static ProjectTemplateGitDocumentContext From(MigrationContext migrationContext) =>
        new(
            migrationContext.ProjectTemplateSlug,
            migrationContext.PersistenceSettings
        );
}

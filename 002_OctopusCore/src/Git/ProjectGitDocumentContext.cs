/*
 * Holds a project's id and space id together with its Git persistence settings as a Git document
 * context. It can also be built from a migration context.
 */
using Octopus.Core.Git.Schema;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Git;

public record ProjectGitDocumentContext : GitDocumentContext
{
    /// <summary>
    /// The project id is passed to the base constructor along with the settings, and is also kept
    /// in ProjectId. SpaceId is stored only on this record.
    /// </summary>
    public ProjectGitDocumentContext(ProjectId ProjectId, SpaceId SpaceId, GitPersistenceSettings PersistenceSettings)
        : base(ProjectId, PersistenceSettings)
    {
        this.ProjectId = ProjectId;
        this.SpaceId = SpaceId;
    }

    public ProjectId ProjectId { get; init; }
    public SpaceId SpaceId { get; init; }

    public static ProjectGitDocumentContext From(MigrationContext migrationContext) =>
        new(
            migrationContext.ProjectId,
            migrationContext.SpaceId,
            migrationContext.PersistenceSettings
        );
}

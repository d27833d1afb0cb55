/*
 * Holds the space, project and runbook migrations for the Git runbook migration task; only the
 * project id cannot be reassigned after construction.
 */
using Octopus.Core.Features.Runbooks;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Orchestration.ServerTasks.Migrations;

public class MigrateGitRunbooksTaskArguments(SpaceId spaceId, ProjectId projectId, RunbookMigration[] runbooks)
{
    public SpaceId SpaceId { get; set; } = spaceId;
    public ProjectId ProjectId { get; } = projectId;
    public RunbookMigration[] Runbooks { get; set; } = runbooks;
}

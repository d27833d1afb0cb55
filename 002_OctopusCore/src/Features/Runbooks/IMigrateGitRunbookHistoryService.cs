/*
 * Declares async migration of runbook history for a project, taking an int batch size from the
 * caller.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Runbooks;

public interface IMigrateGitRunbookHistoryService
{
    Task MigrateRunbooks(ProjectId projectId, RunbookMigration[] runbooksToMigrate, int batchSize, CancellationToken cancellationToken);
}

/*
 * Declares an async start of a task that migrates a project's runbooks, returning a string to the
 * caller.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Runbooks;

public interface IGitMigrationServerTaskService
{
    Task<string> StartTask(SpaceId spaceId, ProjectId projectId, RunbookMigration[] runbooks, CancellationToken cancellationToken);
}

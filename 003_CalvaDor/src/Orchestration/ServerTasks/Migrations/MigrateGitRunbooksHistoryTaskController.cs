/*
 * Runs the Git runbook history migration as a server task: the task arguments supply a project id
 * and the runbooks to migrate, which are passed to the migration service along with the fixed
 * value 1000, all inside a timed logging operation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Infrastructure.Logging;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;
using static Octopus.Core.Resources.BuiltInTasks;

namespace CalvaDor.Orchestration.ServerTasks.Migrations;

[TaskController(nameof(MigrateGitRunbooks), typeof(MigrateGitRunbooksTaskArguments))]
public class MigrateGitRunbooksHistoryTaskController : ITaskController
{
    readonly MigrateGitRunbooksTaskArguments arguments;
    readonly IMigrateGitRunbookHistoryService migrateGitRunbookHistoryService;
    readonly ILogger logger;

    public MigrateGitRunbooksHistoryTaskController(
        IMigrateGitRunbookHistoryService migrateGitRunbookHistoryService,
        ILogger logger,
        MigrateGitRunbooksTaskArguments arguments)
    {
        this.migrateGitRunbookHistoryService = migrateGitRunbookHistoryService;
        this.logger = logger;
        this.arguments = arguments;
    }

    public async Task Execute(CancellationToken cancellationToken)
    {
        using var op = this.logger.BeginTimedOperation("Migrate Git runbooks");
        await migrateGitRunbookHistoryService.MigrateRunbooks(arguments.ProjectId, arguments.Runbooks, 1000, cancellationToken);
        // Reached only when the migration returns without throwing, so a failed run leaves the
        // timed operation disposed without being marked complete.
        op.Complete();
    }
}

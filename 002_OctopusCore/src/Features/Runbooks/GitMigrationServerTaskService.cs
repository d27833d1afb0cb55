/*
 * Queues a server task that migrates a project's runbooks, each given as a database id, git id and
 * name. StartTask creates the task through the factory and stores it as the system runner without
 * auditing. It then runs cleanup for the "MigrateGitRunbooks" task kind, pulses the
 * "ServerTaskQueue" coordinator and returns the new task's id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Runbooks;

public class GitMigrationServerTaskService : IGitMigrationServerTaskService
{
    readonly IServerTaskFactory serverTaskFactory;
    readonly IDocumentStore<ServerTask, string> serverTaskStore;
    readonly IServerTaskCleaner serverTaskCleaner;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;

    public GitMigrationServerTaskService(IServerTaskFactory serverTaskFactory, IDocumentStore<ServerTask, string> serverTaskStore, IServerTaskCleaner serverTaskCleaner, IBlockingThreadCoordinator blockingThreadCoordinator)
    {
        this.serverTaskFactory = serverTaskFactory;
        this.serverTaskStore = serverTaskStore;
        this.serverTaskCleaner = serverTaskCleaner;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
    }

    public async Task<string> StartTask(SpaceId spaceId, global::CalvaDor.MessageContracts.Features.Projects.ProjectId projectId, RunbookMigration[] runbooks, CancellationToken cancellationToken)
    {
        var task = await serverTaskFactory.MigrateGitRunbooks(spaceId, projectId, runbooks, cancellationToken);
        // The task is stored before the pulse below, so it already exists when the queue is
        // signalled.
        await serverTaskStore.AsSystemRunner().WithoutAuditing().Add(task, cancellationToken);

        await serverTaskCleaner.PerformCleanup("MigrateGitRunbooks", cancellationToken);

        // Signals whatever is blocked on the "ServerTaskQueue" key, so it need not wait to notice
        // the new task.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
        return task.Id;
    }
}

/*
 * Runs Git triggers in every space. Inside one system-scoped unit of work it reads all space IDs
 * ordered by name. For each space it enters that space's context, plus the System partition, and
 * runs a GitTriggerExecutor resolved for that context. Spaces are handled one after another, and
 * the completion message is logged only after every space has finished.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.GitTriggers;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

[TaskController("ProcessGitTriggers", typeof(ProcessGitTriggersTaskArguments))]
public class ProcessGitTriggersTaskControllers(
    ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
    ISpaceContextSwitcher spaceContextSwitcher,
    ILogger logger)
    : ITaskController
{
    public async Task Execute(CancellationToken cancellationToken)
    {
        // The space list is read through the system-scoped executor before any space context is
        // entered.
        await systemScopedUnitOfWorkExecutorProvider.GetExecutor().Execute(async (IReadOnlyDocumentStore<Space, string> spaceStore, ITaskLogStackFactory taskLogStackFactory, CancellationToken unitOfWorkCancellationToken) =>
            {
                // Loop over spaces
                var spaceIds = (await spaceStore.Query()
                        .OrderBy(space => space.Name)
                        .Select(space => space.Id)
                        .ToListAsync(unitOfWorkCancellationToken))
                    .Select(id => id.ToSpaceId())
                    .ToList();

                // The IDs were materialized with ToListAsync, so the query has already finished
                // before the first context switch.
                foreach (var id in spaceIds)
                {
                    // The switcher supplies a GitTriggerExecutor for each space, so executors are
                    // not shared between spaces.
                    await spaceContextSwitcher.PerformInSpaceContext<GitTriggerExecutor>(
                        SpacePartitionsDefinition
                            .SpecificSpace(id) // Enter space context
                            .AddSystem(), // Also execute the System feature context
                        async (gitTriggerExecutor, spaceContextCancellationToken) =>
                        {
                            // This receives the space-context token, not the outer unit-of-work
                            // token.
                            await gitTriggerExecutor.Execute(spaceContextCancellationToken);
                        },
                        unitOfWorkCancellationToken);
                }
            },
            cancellationToken);

        // Reached only if no space's trigger run threw out of the unit of work.
        logger.Information("Finished processing Git triggers");
    }
}

/*
 * Turns a set of machines into upgrade server tasks, one per batch. The injected batcher decides
 * how the machines are grouped. Each batch becomes a named CreateServerTaskCommand that carries
 * that batch's machine ids and the space id. The commands go through the mediator, and each
 * response's server task is collected into the returned array.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.Create.MessageContracts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Machines;

public abstract class BaseUpgradeMachinesCommandHandler
{
    private readonly IMediator mediator;
    private readonly IMachineBatcher batcher;

    protected BaseUpgradeMachinesCommandHandler(IMediator mediator, IMachineBatcher batcher)
    {
        this.mediator = mediator;
        this.batcher = batcher;
    }

    /// <summary>
    /// Returns an empty array without calling the batcher when there are no machines; otherwise
    /// returns one created task per batch.
    /// </summary>
    protected async Task<TaskResource[]> CreateUpgradeTasksForMachines(SpaceId spaceId, Machine[] machines, CancellationToken cancellationToken)
    {
        if (machines.Length == 0)
        {
            return Array.Empty<TaskResource>();
        }
        var batchesEnumerable = await batcher.ToBatches(machines, cancellationToken);
        // Materialised once so that batches.Count can supply the "of N" part of every description,
        // and the batcher's sequence is enumerated only once.
        var batches = batchesEnumerable.ToList();

        var tasks = new List<TaskResource>();

        // For example, two batches of 3 and 1 machines give "Upgrade 3 Tentacles: batch 1 of 2"
        // and "Upgrade 1 Tentacle: batch 2 of 2", because the plural "s" is added only when a
        // batch has more than one machine.
        await batches
            .Select((batch, i) => new CreateServerTaskCommand(
                    "Upgrade",
                    $"Upgrade {batch.Length} Tentacle{(batch.Length > 1 ? "s" : "")}: batch {i + 1} of {batches.Count}")
                {
                    Arguments = { [BuiltInTasks.Upgrade.Arguments.MachineIds] = batch.Select(x => x.Id).ToReferenceCollection() },
                    SpaceId = spaceId
                }
            )
            .ToAsyncEnumerable()
            .DoAsync(async createTask =>
            {
                var createServerTaskResponse = await mediator.Do<CreateServerTaskCommand, CreateServerTaskResponse>(createTask, cancellationToken);
                // The list is only read after DoneAsync has completed, so the returned array
                // contains every response's task.
                tasks.Add(createServerTaskResponse.ServerTask);
            })
            .DoneAsync(cancellationToken);

        return tasks.ToArray();
    }
}

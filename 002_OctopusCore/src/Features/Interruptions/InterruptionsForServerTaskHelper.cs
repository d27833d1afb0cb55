/*
 * Answers whether a server task has any interruption still in Pending status, using either an
 * interruption document store or a general query executor. Both helpers apply the same task and
 * status predicate and end in AnyAsync, so they ask for existence rather than a list of
 * interruptions.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Interruptions;

public class InterruptionsForServerTaskHelper
{
    public static async Task<bool> DoesServerTaskHavePendingInterruptionsInStore(IReadOnlyDocumentStore<Interruption, string> interruptionDocumentStore, ServerTask serverTask, CancellationToken cancellationToken)
    {
        return await interruptionDocumentStore
            .AsUserWithAllPermissions()
            .Query()
            .Where(x => x.TaskId == serverTask.Id && x.Status == InterruptionStatus.Pending)
            .AnyAsync(cancellationToken);
    }

    /// <summary>
    /// Takes the task id as a string instead of a ServerTask, so a ServerTask object is not needed
    /// to run the check.
    /// </summary>
    public static async Task<bool> DoesServerTaskHavePendingInterruptions(IOctopusQueryExecutor queryExecutor, string taskId, CancellationToken cancellationToken)
    {
        return await queryExecutor
            .AsUserWithAllPermissions()
            .Query<Interruption>()
            .Where(x => x.TaskId == taskId && x.Status == InterruptionStatus.Pending)
            .AnyAsync(cancellationToken);
    }
}

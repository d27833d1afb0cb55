/*
 * Reads the interruptions of one server task as execution interruption data objects, returned
 * asynchronously as a read-only collection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.ServerTasks;

public interface IInterruptionDtoRepository
{
    Task<IReadOnlyCollection<ExecutionsInterruptionDto>> GetInterruptionsForServerTask(
        ServerTaskId serverTaskId,
        CancellationToken cancellationToken);
}

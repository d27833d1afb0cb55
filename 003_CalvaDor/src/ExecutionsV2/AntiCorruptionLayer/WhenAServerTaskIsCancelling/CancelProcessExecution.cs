/*
 * Maps a server-task-cancelling domain event to service bus events. A task run in the V2 resilient
 * pipeline yields exactly one ServerTaskCancellingServiceBusEventV2 carrying its task ID and space
 * ID. A task from any other pipeline yields nothing.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.WhenAServerTaskIsCancelling
{
    public class CancelProcessExecution: IMapToServiceBusEvents<ServerTaskCancellingDomainEvent>
    {
        public async IAsyncEnumerable<IEvent> Map(
            ServerTaskCancellingDomainEvent domainEvent, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            if (ServerTaskWasRunInV2Pipeline(domainEvent))
            {
                var serverTaskId = domainEvent.ServerTask.Id.ToServerTaskId();
                // The space ID is only demanded for V2 tasks. A null SpaceId aborts the
                // enumeration with a DomainException before anything is yielded, so no partial
                // event is emitted.
                var spaceId = domainEvent.ServerTask.SpaceId ??
                               throw new DomainException("Server tasks for executions must have a space ID");

                yield return new ServerTaskCancellingServiceBusEventV2(serverTaskId, spaceId);
            }
        }

        /// <summary>
        /// Only the V2Resilient value counts; every other ExecutionPipeline value returns false and
        /// the mapping yields an empty sequence.
        /// </summary>
        static bool ServerTaskWasRunInV2Pipeline(ServerTaskCancellingDomainEvent domainEvent) => domainEvent.ServerTask.ExecutionPipeline == ExecutionPipeline.V2Resilient;
    }
}

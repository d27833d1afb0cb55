/*
 * Domain-event handler that logs how long a server task waited between being queued and starting.
 * The started and resumed events both route to one private method, which subtracts QueueTime from
 * StartTime. That method writes the result in milliseconds under the ServerTaskQueuedDuration
 * monitoring key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.ServerTasks;
using Serilog;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    class RecordHowLongItSpentInTheQueue : IHandleDomainEvent<ServerTaskStartedDomainEvent>, IHandleDomainEvent<ServerTaskResumedDomainEvent>
    {
        private readonly ILogger logger;

        public RecordHowLongItSpentInTheQueue(ILogger logger)
        {
            this.logger = logger;
        }

        public async Task Handle(ServerTaskStartedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            // Awaiting a completed task keeps the method async while doing no asynchronous work.
            await Task.CompletedTask;
            RecordTimeSpentInQueue(domainEvent.ServerTask);
        }

        public async Task Handle(ServerTaskResumedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            RecordTimeSpentInQueue(domainEvent.ServerTask);
        }

        void RecordTimeSpentInQueue(ServerTask task)
        {
            // StartTime is read with .Value and so must already be set when either event arrives;
            // queued at 10:00:00.000 and started at 10:00:02.500 gives 2500 ms.
            var timeSpentInQueue = task.StartTime.Value - task.QueueTime;

            logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ServerTaskQueuedDuration)
                .Information("Server task {TaskId} waited for {WaitTimeInMilliseconds:#} ms before starting", task.Id, timeSpentInQueue.TotalMilliseconds);
        }
    }
}

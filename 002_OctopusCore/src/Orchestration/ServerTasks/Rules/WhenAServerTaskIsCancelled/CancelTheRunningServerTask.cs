using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsCancelled
{
    /// <summary>
    /// Runs on every node, because the task being cancelled may be running on any one of them.
    /// </summary>
    public class CancelTheRunningServerTask : IEventuallyHandleEventOnEveryNode<ServerTaskCancellingEvent>
    {
        private readonly IRunningTaskLookup runningTaskLookup;
        private readonly ILogger logger;

        public CancelTheRunningServerTask(ILogger logger,
            IRunningTaskLookup runningTaskLookup)
        {
            this.logger = logger;
            this.runningTaskLookup = runningTaskLookup;
        }
        
        public async Task Handle(ServerTaskCancellingEvent serverTaskCancellingEvent, CancellationToken cancellationToken)
        {
            await Task.CompletedTask; // Use the asynchronous API to enable async stack traces, since we do not call any other asynchronous API
            // When no entry is found, the task is not running on this node, and the event is
            // ignored here.
            if (runningTaskLookup.TryGetValue(serverTaskCancellingEvent.TaskId, out var runningTask))
            {
                try
                {
                    // The task may finish and be disposed between the lookup and this call; that
                    // case is caught below instead of failing the handler.
                    runningTask.Cancel();
                }
                catch (ObjectDisposedException ex)
                {
                    //Ignore. Cancelling is  "Eventual"  meaning that it may be the case the task is completed already.    
                    logger.Verbose(ex,"Task was completed while we were trying to cancel it, this can happen because the ServerTaskCancellingEvent is 'Eventually' handled so the task may complete before the handler cancels it. This is not an issue");
                }
            }
        }
    }
}

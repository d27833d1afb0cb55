/*
 * Runs a server task that first cleans up earlier "Subscription" tasks and then sends event
 * notifications for every enabled event-type subscription. The argument object is injected, and a
 * run with UpToEventAutoId of zero logs an error and does nothing more. The subscriptions are
 * loaded in one unit of work, and each one gets its own child log block. Each subscription is then
 * processed in a space context covering its own space plus the system partition. A failure is
 * written to that subscription's log block, and the loop moves on to the next subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions
{
    [TaskController("Subscription", typeof(ProcessSubscriptionsTaskArguments))]
    public class ProcessSubscriptionsTaskController : ITaskController
    {
        readonly ProcessSubscriptionsTaskArguments arguments;
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ITaskLog taskLog;

        public ProcessSubscriptionsTaskController(
            ProcessSubscriptionsTaskArguments arguments,
            ISpaceContextSwitcher spaceContextSwitcher,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLog taskLog)
        {
            this.arguments = arguments;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // Cleanup runs in its own unit of work and finishes before any subscription is loaded,
            // so it does not share a transaction with the notification work.
            await unitOfWorkExecutor.Execute<IServerTaskCleaner>(async (serverTaskCleaner, ct) =>
            {
                await serverTaskCleaner.PerformCleanup("Subscription", ct);
            }, cancellationToken, "ProcessSubscriptionsTaskController.Execute");

            await ProcessSubscriptions(cancellationToken);
        }

        async Task ProcessSubscriptions(CancellationToken cancellationToken)
        {
            // Zero is treated as "argument not supplied", so no notification is sent up to an
            // unset event bound.
            if (arguments.UpToEventAutoId == 0)
            {
                taskLog.Error("Missing expected arguments for subscriptions processing.");
                return;
            }

            // Only subscriptions of type Event that are not disabled are loaded. The list is fully
            // materialised inside the unit of work, but the Select is deferred, so each log block
            // is planned only when the loop reaches that subscription.
            var subscriptions = (await unitOfWorkExecutor.Execute<IDocumentStore<Subscription, string>, List<Subscription>>(
                                    async (subscriptionDocumentStore, ct) =>
                                    {
                                        return await subscriptionDocumentStore.Query()
                                                                          .Where(x => x.Type == SubscriptionType.Event && !x.IsDisabled)
                                                                          .ToListAsync(ct);
                                    }, cancellationToken, "ProcessSubscriptions"))
                                .Select(x => new {SubscriptionLogBlock = taskLogFactory.PlanFutureBlock(taskLog, x.Name), Subscription = x});

            foreach (var subscriptionsAndLogContext in subscriptions)
            {
                // This check sits outside the try block, so a cancellation seen here ends the
                // whole loop instead of being logged as one subscription's failure.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // The partition set is the subscription's own space plus the system partition,
                    // so the notification creator can see data from both.
                    await spaceContextSwitcher.PerformInSpaceContext<INotificationCreator>(
                        SpacePartitionsDefinition.SpecificSpace(subscriptionsAndLogContext.Subscription.SpaceId).AddSystem(), async (allPartitionNotificationCreator, ct) =>
                        {
                            await allPartitionNotificationCreator.ProcessEventNotifications(
                                subscriptionsAndLogContext.SubscriptionLogBlock,
                                subscriptionsAndLogContext.Subscription,
                                arguments.ProcessingDate,
                                arguments.UpToEventAutoId,
                                ct);
                        }, cancellationToken);
                    // The block is finished only on success; in the catch path it receives the
                    // error entry instead.
                    taskLogFactory.Finish(subscriptionsAndLogContext.SubscriptionLogBlock);
                }
                catch (Exception ex)
                {
                    // The exception is caught per subscription, so one bad subscription does not
                    // stop notifications for the rest.
                    subscriptionsAndLogContext.SubscriptionLogBlock.Error(ex, "Failed to send event notification for subscription '" + subscriptionsAndLogContext.Subscription.Name + "'.");
                }
            }
        }
    }
}

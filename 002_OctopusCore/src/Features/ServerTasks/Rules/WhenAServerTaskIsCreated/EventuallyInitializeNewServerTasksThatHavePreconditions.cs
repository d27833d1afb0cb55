/*
 * Initializes server tasks off the message bus after creation. It loads the task, runs its
 * precondition initialization, queues it and saves it, or marks it failed with the exception
 * message and saves that. Both the NServiceBus entry point and the domain event interface reach
 * one Handle method, which picks one of two paths from a feature toggle. With the toggle off, a
 * single locked read and update run in the current context. With it on, each attempt runs in its
 * own unit of work, and SQL command timeouts are retried by a Polly policy before being logged and
 * rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;
using Polly;
using Polly.Retry;
using Serilog;

namespace Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCreated
{
    [Endpoint("MessageBusEndpoint")]
    public class EventuallyInitializeNewServerTasksThatHavePreconditions : IEventuallyHandleEvent<ServerTaskCreatedEvent>, IHandleMessages<ServerTaskCreatedEvent>
    {
        readonly IDocumentStore<ServerTask, string> serverTaskStore;
        readonly ITaskPreconditionExecutor preconditionExecutor;
        readonly ILogger logger;
        readonly IClock clock;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly RetryServerTaskInitialisationWhenDbTimesOutFeatureToggle retryServerTaskInitialisationWhenDbTimesOutFeatureToggle;

        public EventuallyInitializeNewServerTasksThatHavePreconditions(IDocumentStore<ServerTask, string> serverTaskStore, ITaskPreconditionExecutor preconditionExecutor, ILogger logger, IClock clock,
            IUnitOfWorkExecutor unitOfWorkExecutor, RetryServerTaskInitialisationWhenDbTimesOutFeatureToggle retryServerTaskInitialisationWhenDbTimesOutFeatureToggle)
        {
            this.serverTaskStore = serverTaskStore;
            this.preconditionExecutor = preconditionExecutor;
            this.logger = logger;
            this.clock = clock;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.retryServerTaskInitialisationWhenDbTimesOutFeatureToggle = retryServerTaskInitialisationWhenDbTimesOutFeatureToggle;
        }

        /// <summary>
        /// Adapts the NServiceBus handler signature to the shared Handle method, passing on the
        /// message context's cancellation token.
        /// </summary>
        Task IHandleMessages<ServerTaskCreatedEvent>.Handle(ServerTaskCreatedEvent message, IMessageHandlerContext context) => Handle(message, context.CancellationToken);

        public async Task Handle(ServerTaskCreatedEvent e, CancellationToken cancellationToken)
        {
            if (retryServerTaskInitialisationWhenDbTimesOutFeatureToggle.IsEnabled)
            {
                await HandleWithRetries(e, cancellationToken);
            }
            else
            {
                await HandleWithoutRetries(e, cancellationToken);
            }
        }

        async Task HandleWithoutRetries(ServerTaskCreatedEvent e, CancellationToken cancellationToken)
        {
            // Reads the task with a lock and processes it only while it is still New. A missing
            // task, or one already queued, failed or otherwise moved on, is left alone, so a
            // redelivered event does nothing.
            var task = await serverTaskStore.GetOrNullWithLockAsync(e.TaskId.Value, cancellationToken);
            if (task == null || task.State != ServerTaskState.New) return;

            try
            {
                await preconditionExecutor.Initialize(task, cancellationToken);
                task.Queue();
                await serverTaskStore.WithoutAuditing().Update(task, cancellationToken);
            }
            catch (Exception exception)
            {
                // Any failure, including one from the save after Queue, fails the task with the
                // exception message and the clock's UTC time and saves it again.
                logger.Error(exception, "Failed to initialize ServerTask '{TaskId}' Preconditions", e.TaskId);
                task.Fail(exception.Message, clock.GetUtcTime());
                await serverTaskStore.WithoutAuditing().Update(task, cancellationToken);
            }
        }

        async Task HandleWithRetries(ServerTaskCreatedEvent e, CancellationToken cancellationToken)
        {
            try
            {
                // Each attempt re-enters the unit of work, so the task is read again and its state
                // re-checked every time.
                await BuildRetryPipeline(e.TaskId)
                    .ExecuteAsync(async ct1 =>
                    {
                        // Set a new transaction and get a "fresh" DB connection
                        await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>>(async (innerServerTaskStore, ct2) =>
                        {
                            // Unlike the path without retries, this read takes no lock.
                            var task = await innerServerTaskStore.GetOrNullAsync(e.TaskId.Value, ct2);
                            if (task == null || task.State != ServerTaskState.New)
                            {
                                return;
                            }

                            try
                            {
                                await preconditionExecutor.Initialize(task, ct2);
                                task.Queue();
                                await innerServerTaskStore.WithoutAuditing().Update(task, ct2);
                            }
                            catch (Exception exception) when (!exception.IsSqlCommandTimeout())
                            {
                                // SQL command timeouts skip this block and reach the retry policy,
                                // so a timeout is retried instead of failing the task. Any other
                                // exception fails the task inside the same unit of work.
                                logger.Error(exception, "Failed to initialize ServerTask '{TaskId}' Preconditions", e.TaskId);
                                task.Fail(exception.Message, clock.GetUtcTime());
                                await innerServerTaskStore.WithoutAuditing().Update(task, ct2);
                            }
                        }, ct1, "HandleWithRetries");
                    }, cancellationToken);
            }
            catch (Exception exception) when (exception.IsSqlCommandTimeout())
            {
                // Reached only after the policy gives up on timeouts. The error is logged and
                // rethrown, so handling of the message itself fails.
                logger.Error(exception, "Failed to initialize ServerTask '{TaskId}' Preconditions", e.TaskId);
                throw;
            }
        }

        AsyncRetryPolicy BuildRetryPipeline(ServerTaskId serverTaskId)
        {
            // Retries only exceptions that count as SQL command timeouts, up to 3 times after the
            // first attempt. Each wait is 5 seconds times the 1-based retry number, giving 5, 10
            // and 15 seconds, 30 in all. A warning is logged for each failed attempt before its
            // wait.
            var policy = Policy
                .Handle<Exception>(e => e.IsSqlCommandTimeout())
                .WaitAndRetryAsync(3, retries => TimeSpan.FromSeconds(5 * retries), (exception, _, _, _) =>
                {
                    logger.Warning(exception, "Failed to initialize ServerTask '{TaskId}' because of a DB timeout", serverTaskId);
                });

            return policy;
        }
    }
}

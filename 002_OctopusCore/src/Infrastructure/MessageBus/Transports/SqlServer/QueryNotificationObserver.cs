using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;
using static Octopus.Core.Threading.Barrier;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer
{
    // SQL Server limits us to 1 outstanding query notification at a time. This also limits readers since we can only have one reader until we are notified
    // there are new events, so you should only need 1 of these per SqlMessageBus, but there isn't anything really stopping you have many. Just know that
    // behind the scenes we are calling SqlDependency.Start() and .Stop() many times, and that starting when we already have a started listener is a no-op
    // as our connection string is the same.
    public class QueryNotificationObserver : IObserver, IDisposable
    {
        readonly NewEventsMightExist barrier; // This is what we tell to release when we detect new events
        readonly IRawRelationalStore rawRelationalStore; // Stores the connection string we need for a sql dependency
        readonly ILogger logger;
        readonly CancellationTokenSource tokenSource; // To cancel the task that the observer is running
        readonly IExecutorWithBackoffPolicy executorWithBackoffPolicy; // Wait on errors, but don't stop if we have been waiting for ages
        readonly SimpleTimerObserver backupSimpleTimerObserver;

        Task? runningTask; // Tracks the long running task that we start up to manage polling

        public QueryNotificationObserver(
            NewEventsMightExist barrier,
            IRawRelationalStore rawRelationalStore,
            ILogger logger,
            IExecutorWithBackoffPolicy executorWithBackoffPolicy,
            Func<TimeSpan, SimpleTimerObserver> backupSimpleTimerObserverFactory
        )
        {
            this.barrier = barrier;
            this.rawRelationalStore = rawRelationalStore;
            this.logger = logger;
            tokenSource = new CancellationTokenSource();
            this.executorWithBackoffPolicy = executorWithBackoffPolicy;
            // We attach a simple timer observer to our query dependency observer to guard against messages we might take a long time to discover (or never discover).
            backupSimpleTimerObserver = backupSimpleTimerObserverFactory(TimeSpan.FromSeconds(5));
        }

        public void Start()
        {
            // The task is kept so Dispose can wait for it; any exception it throws is only seen
            // through that wait.
            runningTask = Execute(tokenSource.Token);
            //  We attach a simple timer observer to our query dependency observer to guard against messages we might take a long time to discover (or never discover).
            backupSimpleTimerObserver.Start();
        }
        async Task Execute(CancellationToken cancellationToken)
        {
            // Clearing the ambient activity stops this long-running loop from becoming a child of
            // whichever trace called Start.
            Activity.Current = null;
            logger.Verbose("Query notification observer starting.");
            // Registering a SqlDependency requires this listener to be started for the same
            // connection string first.
            SqlDependency.Start(rawRelationalStore.ConnectionString);
            await executorWithBackoffPolicy.ExecuteRepeatedly(async ct =>
            {
                try
                {
                    // Each pass waits for one notification; after the notification fires, the loop
                    // registers a fresh one.
                    var isFinishedSource = new TaskCompletionSource();

                    using var activity = ActivitySources.MessageBus.StartActivity($"{nameof(QueryNotificationObserver)}", ActivityKind.Internal);
                    // Cancelling the observer also ends a pending wait on the notification.
                    await using (var reg = tokenSource.Token.Register(() => isFinishedSource.TrySetCanceled(tokenSource.Token)))
                    await using (var connection = new SqlConnection(rawRelationalStore.ConnectionString))
                    {
                        await connection.OpenAsync(ct);

                        // Service broker insists on us changing our transaction isolation level to read committed just for the query registration
                        await using (var isolationLevelCommand = new SqlCommand($"SET TRANSACTION ISOLATION LEVEL READ COMMITTED", connection))
                            await isolationLevelCommand.ExecuteNonQueryAsync(cancellationToken);

                        // The query that registers our notification to tell us there are new events.
                        await using (var command = new SqlCommand("SELECT [SequenceNumber] FROM [dbo].[MessageBusEvent]", connection))
                        {
                            var dependency = new SqlDependency(command);
                            // A notification fires once and then must be registered again. Results
                            // other than Change, such as subscription errors, still end this pass
                            // but do not wake readers.
                            dependency.OnChange += (_, args) =>
                            {
                                // If we get a message that we changed, we release.
                                if (args.Type == SqlNotificationType.Change)
                                    barrier.Release();

                                //  We don't need release the barrier if something else happens.
                                isFinishedSource.TrySetResult();
                            };

                            // Executing the command is what registers the notification; the rows
                            // it returns are never read.
                            await using var reader = await command.ExecuteReaderAsync(ct);
                        }
                    }

                    // The connection is closed before this wait, so no connection stays open while
                    // waiting for the notification.
                    await isFinishedSource.Task.WaitAsync(ct);
                }
                catch (SqlException sqlException) when (sqlException.IsOperationCancelled())
                {
                    // This happens when we are shutting everything down. Just ignore it as our wait with backoff will kick in.
                } 
                catch (OperationCanceledException)
                {
                    // Same as above.
                }
            }, "Failed to execute the query notification observer", cancellationToken);
            // Reached only after ExecuteRepeatedly returns, and it pairs with the Start call
            // above.
            SqlDependency.Stop(rawRelationalStore.ConnectionString);
            logger.Verbose("Query notification observer stopped.");
        }

        public void Dispose()
        {
            backupSimpleTimerObserver.Dispose();
            tokenSource.Cancel(); // Tell the task pulling for query notifications to stop
            // The wait is bounded at 5 seconds, so Dispose can return while the loop is still
            // running.
            runningTask?.Wait(TimeSpan.FromSeconds(5)); // Wait for the task to die
        }
    }
}

using System.Diagnostics;
using Autofac;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Core.Startup;
using Serilog.Context;

namespace Octopus.Core.Infrastructure.BackgroundServices
{
    /// <summary>
    /// Drives one periodic background service type: runs it repeatedly on a worker task until
    /// stopped, each run in a fresh lifetime scope with its own correlation id and trace activity.
    /// </summary>
    public class Metronome<TPeriodicBackgroundService> : IOctopusHostedService, IAsyncDisposable where TPeriodicBackgroundService : IPeriodicBackgroundService
    {
        private readonly ILifetimeScope lifetimeScope;
        private readonly IStartInformation startInformation;
        private readonly TimeProvider timeProvider;
        private readonly Serilog.ILogger logger;
        private readonly SemaphoreSlim semaphore;
        private readonly CancellationTokenSource cancellationTokenSource;
        private Task? workerTask;

        static readonly ActivitySource ActivitySource = new("Octopus.Metronome");
        static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMinutes(1);

        public Metronome(
            ILifetimeScope lifetimeScope,
            IStartInformation startInformation,
            TimeProvider timeProvider,
            Serilog.ILogger logger)
        {
            this.lifetimeScope = lifetimeScope;
            this.startInformation = startInformation;
            this.timeProvider = timeProvider;
            this.logger = logger;

            // Created and disposed here but never awaited in this class.
            semaphore = new SemaphoreSlim(1, 1);
            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// This is an async method.
        ///
        /// It uses the .Net async/await mechanism to yield the creating thread until work is done.
        ///
        /// This method must be called once in a given application lifetime.
        ///
        /// It will return before the worker task is done.
        ///
        /// Use the cancellation token you passed here to signal the metronome to stop.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // Guards against a second worker loop; a second call throws instead of starting
            // another worker task.
            if (workerTask != null)
            {
                throw new InvalidOperationException($"Metronome has already been started. StartAsync should only be called once");
            }

            // The worker listens to the metronome's own token, not the caller's, so only StopAsync
            // or an infinite start delay ends the loop; the caller's token only stops the task
            // from being scheduled.
            workerTask = Task.Run(async () => await WorkerTask(cancellationTokenSource.Token), cancellationToken);
        }

        /// <summary>
        /// This is an async method because it awaits the cancellation of the worker task.
        ///
        /// This method will return once the worker task has finished.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Safe to call before StartAsync; with no worker task it cancels and returns at once.
            await cancellationTokenSource.CancelAsync();
            await (workerTask ?? Task.CompletedTask);
        }

        async Task WorkerTask(CancellationToken cancellationToken)
        {
            // Clears the ambient activity so each poll's trace is a new root rather than a child
            // of whatever span called StartAsync.
            Activity.Current = null;

            while (!cancellationToken.IsCancellationRequested)
            {
                // Reset every loop so a run that fails before setting an interval still waits one
                // minute instead of reusing the last value.
                var pollInterval = DefaultPollInterval;

                using (var metronomePollActivity = ActivitySource.StartActivity($"Metronome poll: {typeof(TPeriodicBackgroundService).FriendlyName()}", ActivityKind.Internal))
                {
                    // A new correlation id is created for each poll to make sure all logs, features toggles etc. inside one poll
                    // will have the same correlation id but each poll will have a different correlation id for tracing each individual poll.
                    var correlationId = new CorrelationId($"Metronome.{typeof(TPeriodicBackgroundService).FriendlyName()}.{Guid.NewGuid()}");

                    metronomePollActivity?.AddTag("periodic_background_service.type.name", typeof(TPeriodicBackgroundService).FriendlyName());
                    metronomePollActivity?.AddTag("metronome.poll.correlation_id", correlationId.Value);

                    // Pushed before the scope is built so services resolved during the poll log
                    // with this correlation id.
                    using (LogContext.PushProperty("CorrelationId", correlationId.Value)) // this ensures that any code that resolves an ILogger from a root scoped container will get this correlation id
                    {
                        try
                        {
                            // Create a new lifetime scope for each execution so we can resolve per lifetime scoped services and so
                            // that the database connection will not be held for the entire lifetime of this metronome.
                            await using var scope = lifetimeScope.BeginLifetimeScope(builder =>
                            {
                                // Work in this scope runs as the system principal; registered per
                                // scope, so each poll gets its own instances of these services.
                                builder.Register(ctx => ctx.Resolve<IUnScopedPrincipalFactory>().SystemRunner()).As<IOctopusPrincipalInternal>().SingleInstance();
                                builder.RegisterType<TaskLogStack>().As<ITaskLogStack>().SingleInstance();
                                builder.RegisterType<TaskLogStackFactory>().As<ITaskLogStackFactory>().SingleInstance();
                                builder.RegisterInstance(SpacePartitionsDefinition.AllPartitions()).As<SpacePartitionsDefinition>();
                            });
                            var correlationIdProvider = scope.Resolve<ICorrelationIdProvider>();
                            var unitOfWorkExecutor = scope.Resolve<IUnitOfWorkExecutor>();

                            // Adopted before Execute so the unit of work and everything inside it
                            // see the poll's correlation id.
                            correlationIdProvider.AdoptCorrelationId(correlationId);
                            await unitOfWorkExecutor.Execute<TPeriodicBackgroundService>(async (backgroundService, ct) =>
                            {
                                using var timedOperation = logger.BeginTimedOperation("Executing {PeriodicBackgroundService}", typeof(TPeriodicBackgroundService).FriendlyName()).WithLogEventLevel(Serilog.Events.LogEventLevel.Debug);

                                try
                                {
                                    // we ask the background service what the delay before execution should be.
                                    var startDelay = backgroundService.StartDelay;
                                    // Infinite start delay means the service never runs: the
                                    // metronome cancels its own token, which ends the while loop
                                    // after this poll.
                                    if (startDelay == Timeout.InfiniteTimeSpan)
                                    {
                                        // if the background service has set a perpetual delay period, we do not need to execute
                                        // the service at all. Cancel our own execution and return from Execute, so we can dispose
                                        // of the UnitOfWork for this background service.
                                        logger.Debug("Not running {PeriodicBackgroundService} as it has an infinite start delay", backgroundService.GetType());

                                        // Task.Delay with an infinite span would wait forever, but
                                        // the token is already cancelled below, so the delay
                                        // returns at once and the loop exits.
                                        pollInterval = startDelay;

                                        timedOperation.Abandon(Serilog.Events.LogEventLevel.Debug);
                                        await cancellationTokenSource.CancelAsync();
                                        return;
                                    }

                                    // Defers the first run until the server has been up for
                                    // StartDelay. Example: a 5-minute delay and 2 minutes uptime
                                    // means waiting a full 5 minutes, so the run happens at about
                                    // 7 minutes, not 5.
                                    if (startInformation.TimeSinceCalvaDorStarted < startDelay)
                                    {
                                        logger.Debug(
                                            "Server has only recently started. Waiting at least {StartDelay} before running {PeriodicBackgroundService}",
                                            startDelay,
                                            backgroundService.GetType());

                                        // Set the pollInterval to the StartDelay so that the Task.Delay below waits until
                                        // this one can resume once the server has been running long enough.
                                        pollInterval = startDelay;

                                        timedOperation.Complete();
                                        return;
                                    }

                                    try
                                    {
                                        await backgroundService.DoWork(ct);
                                    }
                                    finally
                                    {
                                        // Use the background service's desired poll interval, regardless of whether it
                                        // succeeds or throws. This is just for the next time Metronome executes, not for the
                                        // elapsed time for this execution.
                                        // We must use try-finally because we do not want to swallow exceptions.
                                        pollInterval = backgroundService.NextPollInterval;
                                    }

                                    timedOperation.Complete();
                                }
                                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                                {
                                    // Cancellation during shutdown is treated as a normal end, not
                                    // an error, and is not rethrown.
                                    timedOperation.Abandon();
                                }
                                catch (Exception e)
                                {
                                    timedOperation.Abandon(e);
                                    // Rethrown so the outer handler logs it and the unit of work
                                    // sees the failure.
                                    throw;
                                }
                            }, cancellationToken, $"Periodic Background Service Executing: {typeof(TPeriodicBackgroundService).FriendlyName()}");
                        }
                        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
                        {
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged and swallowed so one bad run never stops
                            // later polls.
                            logger.Error(ex, "{Message}", ex.Message);
                        }
                    }
                }

                // There's scope for making this a bit more sophisticated, but this works well enough for background
                // tasks that do not run too often (for which we'll want some kind of mini scheduler anyway)
                // Eg: what if we're polling once a second, but the task takes 10 seconds to complete...
                try
                {
                    // Uses the injected TimeProvider so tests can advance time; cancellation ends
                    // the wait early and the loop condition then exits.
                    await Task.Delay(pollInterval, timeProvider, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Stops and awaits the worker before disposing the token source it still reads.
            await StopAsync(CancellationToken.None); // this is because the cancelled task will potentially still be running after the parent task is complete
            cancellationTokenSource.Dispose();
            semaphore.Dispose();
        }
    }
}

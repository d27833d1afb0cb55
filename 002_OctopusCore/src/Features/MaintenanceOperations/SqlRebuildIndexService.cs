/*
 * Hosts a background loop that, while index maintenance is enabled, asks an index-rebuild
 * processor to handle outstanding requests and then waits PollInterval before the next attempt.
 * Each iteration resolves the processor from a fresh child lifetime scope that supplies a system
 * principal and all space partitions. StartAsync launches the loop once, and StopAsync or
 * DisposeAsync cancel the shared token source and wait for the loop to end.
 */
using Autofac;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Model.Users;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace Octopus.Core.Features.MaintenanceOperations;

public class SqlRebuildIndexService : IOctopusHostedService, IAsyncDisposable
{
    /// <summary>
    /// The wait follows every pass, whether it succeeded or failed, so a failing processor is
    /// retried at most about twice a minute.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    readonly ILogger logger;
    readonly ILifetimeScope lifetimeScope;
    /// <summary>
    /// The service owns this source: DisposeAsync disposes it even when it was passed in through
    /// the constructor.
    /// </summary>
    readonly CancellationTokenSource cancellationTokenSource;
    readonly IIndexMaintenanceConfiguration indexMaintenanceConfiguration;
    readonly TimeProvider timeProvider;
    Task? workerTask;

    public SqlRebuildIndexService(ILogger logger,
                                  ILifetimeScope lifetimeScope,
                                  IIndexMaintenanceConfiguration indexMaintenanceConfiguration,
                                  TimeProvider timeProvider,
                                  CancellationTokenSource? cancellationTokenSource = null)
    {
        this.logger = logger;
        this.lifetimeScope = lifetimeScope;
        this.indexMaintenanceConfiguration = indexMaintenanceConfiguration;
        this.timeProvider = timeProvider;
        this.cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // workerTask stays null when maintenance is disabled, so in that case a second StartAsync
        // does not throw.
        if (workerTask != null)
            throw new InvalidOperationException($"{nameof(SqlRebuildIndexService)} has already been started. StartAsync should only be called once");

        if (indexMaintenanceConfiguration.IsEnabled())
            workerTask = Task.Run(() => RunWorkerTask(cancellationTokenSource.Token), cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Let the worker thread stop gracefully, if it has one
        await cancellationTokenSource.CancelAsync();
        // The loop swallows OperationCanceledException, so once the token is cancelled this await
        // normally completes rather than faulting.
        await (workerTask ?? Task.CompletedTask);
    }

    /// <summary>
    /// Gets a task that completes when the service has stopped.
    /// </summary>
    internal Task ServiceStoppedTask => workerTask ?? Task.FromException(new InvalidOperationException($"Attempted to access {nameof(ServiceStoppedTask)} before workerTask was created"));

    async Task RunWorkerTask(CancellationToken cancellationToken)
    {
        // force new activity id so tracing/spans do not continue across polling iterations
        System.Diagnostics.Activity.Current = null;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var parentActivity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity(nameof(SqlRebuildIndexService));

                // A new scope per pass means services resolved for one pass are disposed by the
                // await using below and are not reused.
                var scope = lifetimeScope.BeginLifetimeScope(builder =>
                {
                    // SingleInstance shares one system-runner principal across everything resolved
                    // in this scope.
                    builder.Register<IOctopusPrincipalInternal>(ctx => ctx.Resolve<IUnScopedPrincipalFactory>().SystemRunner()).As<IOctopusPrincipalInternal>().SingleInstance();
                    builder.RegisterInstance(SpacePartitionsDefinition.AllPartitions()).As<SpacePartitionsDefinition>();
                });
                await using var _ = scope;
                var sqlRebuildTaskProcessor = scope.Resolve<ISqlIndexRebuildProcessor>();

                await sqlRebuildTaskProcessor.ProcessOutstandingIndexRebuildRequests(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other failures are only logged, so the loop keeps polling after an unexpected
                // error.
                logger.Error(ex, "{Message}", ex.Message);
            }

            try
            {
                // The delay goes through the injected TimeProvider; a cancel during the wait is
                // swallowed, and the while condition then ends the loop.
                await Task.Delay(PollInterval, timeProvider, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None);
        cancellationTokenSource.Dispose();
    }
}

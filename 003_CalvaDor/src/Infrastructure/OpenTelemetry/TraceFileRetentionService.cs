using System.Diagnostics;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Infrastructure.OpenTelemetry;

/// <summary>
/// Background service that periodically enforces trace file retention limits.
/// Runs independently of the on-demand export session so historical trace files
/// are cleaned up even when no export session is active.
/// </summary>
public class TraceFileRetentionService : IAsyncDisposable
{
    /// <summary>
    /// Limits are enforced at most every 5 seconds, so files can exceed them briefly between
    /// passes.
    /// </summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    readonly ISleep sleep;
    readonly ILogger logger;

    /// <summary>
    /// Serialises Start and Stop so two callers can neither start two workers nor dispose the token
    /// source twice.
    /// </summary>
    readonly SemaphoreSlim mutex;
    State state;

    public TraceFileRetentionService(ISleep sleep, ILogger logger)
    {
        this.sleep = sleep;
        this.logger = logger.ForContext<TraceFileRetentionService>();
        mutex = new SemaphoreSlim(1, 1);
        state = new State.Stopped();
    }

    /// <summary>
    /// Begins the background worker loop. The worker polls the
    /// <see cref="IOpenTelemetryTraceFileExportStateProvider"/> on each
    /// iteration to pick up config changes without a server restart.
    /// No-ops if already running.
    /// </summary>
    public async Task Start(IOpenTelemetryTraceFileExportStateProvider stateProvider, CancellationToken cancellationToken)
    {
        await mutex.WaitAsync(cancellationToken);
        try
        {
            if (state is State.Running)
                return;

            logger.Debug("Starting trace file retention service");

            var cts = new CancellationTokenSource();
            // The loop gets its own token, not the caller's, so cancelling Start's token after it
            // returns never stops the worker; only Stop does.
            var workerTask = Task.Run(() => WorkerLoop(stateProvider, cts.Token), cancellationToken);

            state = new State.Running(cts, workerTask);
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Signals the worker to stop and waits for it to exit.
    /// No-ops if already stopped.
    /// </summary>
    public async Task Stop(CancellationToken cancellationToken)
    {
        await mutex.WaitAsync(cancellationToken);
        try
        {
            if (state is not State.Running { Cts: var cts, WorkerTask: var workerTask })
                return;

            logger.Debug("Stopping trace file retention service");
            await cts.CancelAsync();
            // Waiting here keeps the mutex held until the loop has exited, so a Start that follows
            // cannot overlap the old worker.
            await workerTask;
            cts.Dispose();
            state = new State.Stopped();
            logger.Debug("Trace file retention service stopped");
        }
        finally
        {
            mutex.Release();
        }
    }

    async Task WorkerLoop(IOpenTelemetryTraceFileExportStateProvider stateProvider, CancellationToken ct)
    {
        // Clear Activity.Current so that this long-lived background loop doesn't
        // inherit the ambient activity from whatever caller created us. Otherwise,
        // every Activity started inside this loop would parent onto that caller and
        // be exported for the lifetime of this service, not just for that caller.
        Activity.Current = null;
        logger.Debug("Trace file retention worker loop starting");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The state is read again on each pass, so disabling export pauses cleanup and
                // re-enabling resumes it without a restart.
                if (stateProvider.State is OpenTelemetryTraceFileExportState.Enabled { Config: var config })
                {
                    TraceFileRetention.Enforce(
                        config.OutputDirectoryPath,
                        config.MaxStorageSizeMegabytes,
                        config.RetentionDays,
                        52428800L,
                        logger);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the loop carries on, so one bad pass never ends
                // retention for the life of the service.
                logger.Error(ex, "Error enforcing trace file retention");
            }

            try
            {
                await sleep.ForAsync(PollInterval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }

        logger.Debug("Trace file retention worker loop exiting");
    }

    public async ValueTask DisposeAsync()
    {
        await Stop(CancellationToken.None);
    }

    abstract record State
    {
        public record Stopped : State;

        public record Running(
            CancellationTokenSource Cts,
            Task WorkerTask) : State;
    }
}

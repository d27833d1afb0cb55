using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using NodaTime;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.Ssh;

/// <summary>
/// This task is long-running, but lets us monitor its (current) health.
/// </summary>
public class LongRunningHandlerTask : IDisposable
{
    private readonly ILogger logger;
    /// <summary>
    /// Serialises progress, completion and failure publishes, so a progress event can never overlap
    /// or follow the terminal one.
    /// </summary>
    readonly SemaphoreSlim updateActionLock;
    readonly Func<CancellationToken, Task> processAction;
    readonly Func<int, CancellationToken, Task> monitorProcessAction;
    readonly Func<int, CancellationToken, Task> processCompletedAction;
    readonly Func<Exception, CancellationToken, Task> processFailedAction;

    readonly StepwiseBackOffStrategy backoffStrategy;
    private readonly IClock clock;

    /// <summary>
    /// Once set under the lock, the monitor loop publishes no further progress events.
    /// </summary>
    private bool hasCompleted;
    private CancellationTokenSource? monitoringTaskCancellationTokenSource;
    private Task? monitoringTask;
    /// <summary>
    /// Shared by progress and completion events; completion uses the next number after the last
    /// progress event that was sent.
    /// </summary>
    private int iteration;
    private Instant startTime;

    public LongRunningHandlerTask(
        Func<CancellationToken, Task> processAction,
        Func<int, CancellationToken, Task> monitorProcessAction,
        Func<int, CancellationToken, Task> processCompletedAction,
        Func<Exception, CancellationToken, Task> processFailedAction,
        StepwiseBackOffStrategy backoffStrategy,
        IClock clock,
        ILogger logger)
    {
        this.logger = logger;
        updateActionLock = new SemaphoreSlim(1, 1);
        this.processAction = processAction;
        this.monitorProcessAction = monitorProcessAction;
        this.processCompletedAction = processCompletedAction;
        this.processFailedAction = processFailedAction;
        this.backoffStrategy = backoffStrategy;
        this.clock = clock;
    }

    public void Dispose()
    {
        monitoringTaskCancellationTokenSource?.Dispose();
        monitoringTask?.Dispose();
    }

    public async Task Run(CancellationToken cancellationToken)
    {
        // Backoff delays are measured from this start instant.
        startTime = clock.GetCurrentInstant();
        monitoringTaskCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var monitoringCancellationToken = monitoringTaskCancellationTokenSource.Token;
        // The monitor runs beside processAction; its token is linked so it also stops if the
        // caller cancels.
        monitoringTask = Task.Run(async () =>
        {
            await Monitor(monitoringCancellationToken);
        }, cancellationToken);

        try
        {
            await processAction(cancellationToken);
            await RaiseActionHasCompleted(cancellationToken);
        }
        catch (Exception e)
        {
            // Any exception from processAction, or from publishing the completion event, ends in
            // the failure event.
            await RaiseActionHasFailed(cancellationToken, e);
        }
        finally
        {
            // The monitor is always stopped and awaited before Run returns, so no progress event
            // can outlive the handler.
            await monitoringTaskCancellationTokenSource.CancelAsync();
            await monitoringTask;
        }
    }

    async Task Monitor(CancellationToken monitoringCancellationToken)
    {
        try
        {
            // Loop while our cancellation token (monitoringCancellationToken) hasn't requested a stop, which can happen multiple ways.
            while (!hasCompleted && !monitoringCancellationToken.IsCancellationRequested)
            {
                // Waits first, so no progress event is sent before the first backoff delay has
                // passed.
                await DelayForMonitoringIteration(monitoringCancellationToken);
                await RaiseActionStillRunning(monitoringCancellationToken);
            }
        }
        catch (Exception e)
        {
            // Errors after cancellation are expected shutdown noise and are swallowed; errors
            // before it end the monitor task and surface when Run awaits it.
            if (!monitoringCancellationToken.IsCancellationRequested)
            {
                logger.Error(e, "Error monitoring long running task.");
                throw;
            }
        }
    }

    async Task RaiseActionHasCompleted(CancellationToken cancellationToken)
    {
        // We need ensure that complete has correct interlocking
        // in case monitoring is running at the same time.
        await updateActionLock.WaitAsync(cancellationToken);
        try
        {
            hasCompleted = true;
            // Example: after progress iterations 1 to 3, the completion event carries iteration 4.
            iteration += 1;
            await processCompletedAction.Invoke(iteration, cancellationToken);
        }
        finally
        {
            updateActionLock.Release();
        }
    }

    async Task RaiseActionHasFailed(CancellationToken cancellationToken, Exception ex)
    {
        // We need ensure that complete has correct interlocking
        // in case monitoring is running at the same time.
        await updateActionLock.WaitAsync(cancellationToken);
        try
        {
            // Do not increment iteration / do not update progress, as the processFailedAction will increment progress / the iteration value.
            // Otherwise we end up with cases where the same iteration (progress) is sent multiple times which causes problems as later
            // iterations may overtake previous ones resulting in the same value being used multiple times.
            hasCompleted = true;
            await processFailedAction.Invoke(ex, cancellationToken);
        }
        finally
        {
            updateActionLock.Release();
        }
    }

    async Task RaiseActionStillRunning(CancellationToken monitoringCancellationToken)
    {
        // Blocks while a terminal event is being published; the check below then skips any late
        // progress event.
        await updateActionLock.WaitAsync(monitoringCancellationToken);
        try
        {
            // We want to catch the situation where we've already raised that the task is done.
            // If that is the case, and we're here again... then the log will only get un-necessarily polluted w/ entires.
            // So lets check where we find ourselves.
            if (!hasCompleted && !monitoringCancellationToken.IsCancellationRequested)
            {
                iteration += 1;
                await monitorProcessAction.Invoke(iteration, monitoringCancellationToken);
            }
        }
        catch (Exception)
        {
            // Example: if sending iteration 5 fails, the counter goes back to 4, so the next
            // attempt resends as 5. The exception is swallowed and the loop continues.
            iteration -= 1; // We didn't successfully send it, lets correct so that we retry
        }
        finally
        {
            updateActionLock.Release();
        }
    }

    async Task DelayForMonitoringIteration(CancellationToken monitoringCancellationToken)
    {
        try
        {
            // The delay depends on elapsed time and the iteration count, so progress events get
            // less frequent as the run goes on.
            var delay = backoffStrategy.CalculateDelay(startTime, clock.GetCurrentInstant(), iteration);

            // A cancelled delay is swallowed only when the monitor token was cancelled; any other
            // error is rethrown.
            await Task.Delay(delay, monitoringCancellationToken);
        }
        catch (Exception)
        {
            if (!monitoringCancellationToken.IsCancellationRequested)
            {
                throw;
            }
        }
    }
}

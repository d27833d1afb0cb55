/*
 * Runs a long operation while a background loop reports, at a fixed delay, that it is still
 * running, then reports completion or failure exactly once. Run starts the monitor loop on the
 * thread pool, awaits the operation, then calls the completed or failed callback. Finally it
 * cancels the monitor and waits for it to end. A one-slot semaphore serialises every callback, and
 * the shared hasCompleted flag and iteration counter are only changed while it is held. That way,
 * a still-running report cannot run at the same time as, or after, the final report. Dispose after
 * Run has returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations;

public class LongRunningHandlerTask : IDisposable
{
    ILogger logger;
    readonly SemaphoreSlim updateActionLock;
    readonly Func<CancellationToken, Task> processAction;
    /// <summary>
    /// Receives the iteration number, starting at 1, plus the monitoring token.
    /// </summary>
    readonly Func<int, CancellationToken, Task> monitorProcessAction;
    /// <summary>
    /// Receives the number after the last still-running report: two reports (1, 2) then completion
    /// gives 3.
    /// </summary>
    readonly Func<int, CancellationToken, Task> processCompletedAction;
    readonly Func<Exception, CancellationToken, Task> processFailedAction;
    readonly TimeSpan monitoringDelaySpan;
    /// <summary>
    /// Set under the lock by either final callback and read by the monitor loop to stop reporting.
    /// </summary>
    bool hasCompleted;
    CancellationTokenSource? monitoringTaskCancellationTokenSource;
    Task? monitoringTask;
    int iteration;

    public LongRunningHandlerTask(Func<CancellationToken, Task> processAction, Func<int, CancellationToken, Task> monitorProcessAction, Func<int, CancellationToken, Task> processCompletedAction,
        Func<Exception, CancellationToken, Task> processFailedAction, TimeSpan monitoringDelaySpan, ILogger logger)
    {
        this.logger = logger;
        updateActionLock = new SemaphoreSlim(1, 1);

        this.processAction = processAction;
        this.monitorProcessAction = monitorProcessAction;
        this.processCompletedAction = processCompletedAction;
        this.processFailedAction = processFailedAction;
        this.monitoringDelaySpan = monitoringDelaySpan;
    }

    public async Task Run(CancellationToken cancellationToken)
    {
        // A linked source lets Run stop monitoring on its own without cancelling the caller's
        // token.
        monitoringTaskCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var monitoringCancellationToken = monitoringTaskCancellationTokenSource.Token;

        monitoringTask = Task.Run(async () =>
            await Monitor(monitoringCancellationToken),
            cancellationToken);

        try
        {
            await processAction(cancellationToken);
            await RaiseActionHasCompleted(cancellationToken);
        }
        catch (Exception ex)
        {
            // A failure in processAction or in the completed callback both end up here, passing
            // that exception to the failed callback.
            await RaiseActionHasFailed(cancellationToken, ex);
        }
        finally
        {
            // Monitoring is stopped even if the failed callback throws. Awaiting the task
            // afterwards surfaces any error the loop rethrew.
            await monitoringTaskCancellationTokenSource.CancelAsync();
            await monitoringTask!;
        }
    }

    async Task Monitor(CancellationToken monitoringCancellationToken)
    {
        try
        {
            // hasCompleted is checked again after the delay, under the lock, because completion
            // can happen during the wait.
            while (!hasCompleted && !monitoringCancellationToken.IsCancellationRequested)
            {
                await DelayForMonitoringIteration(monitoringCancellationToken);
                await RaiseActionStillRunning(monitoringCancellationToken);
            }
        }
        catch (Exception e)
        {
            // Errors after cancellation are expected shutdown noise and are swallowed. Earlier
            // ones are logged and fault the monitoring task.
            if (!monitoringCancellationToken.IsCancellationRequested)
            {
                logger.Error(e, "Error monitoring long running task.");
                throw;
            }
        }
    }

    /// <summary>
    /// The lock is taken before the flag is set, so an in-flight still-running callback finishes
    /// before the completion callback starts.
    /// </summary>
    async Task RaiseActionHasCompleted(CancellationToken cancellationToken)
    {
        await updateActionLock.WaitAsync(cancellationToken);

        try
        {
            hasCompleted = true;
            iteration++;
            await processCompletedAction(iteration, cancellationToken);
        }
        finally
        {
            updateActionLock.Release();
        }
    }

    async Task RaiseActionHasFailed(CancellationToken cancellationToken, Exception ex)
    {
        await updateActionLock.WaitAsync(cancellationToken);

        try
        {
            hasCompleted = true;
            await processFailedAction(ex, cancellationToken);
        }
        finally
        {
            updateActionLock.Release();
        }
    }

    async Task RaiseActionStillRunning(CancellationToken monitoringCancellationToken)
    {
        await updateActionLock.WaitAsync(monitoringCancellationToken);

        try
        {
            // This re-check under the lock is what stops a still-running report from slipping in
            // after the final one.
            if (!hasCompleted && !monitoringCancellationToken.IsCancellationRequested)
            {
                iteration++;
                await monitorProcessAction(iteration, monitoringCancellationToken);
            }
        }
        catch (Exception)
        {
            // A failed report is swallowed and its number is given back, so the next tick reuses
            // it. If report 2 throws, the next attempt is 2 again.
            iteration--;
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
            await Task.Delay(monitoringDelaySpan, monitoringCancellationToken);
        }
        catch (Exception)
        {
            // Cancellation of the delay ends the wait quietly, and the loop condition then exits.
            // Any other error propagates.
            if (!monitoringCancellationToken.IsCancellationRequested)
                throw;
        }
    }

    public void Dispose()
    {
        // Run awaits the monitoring task before returning, so by then the task has finished, which
        // Task.Dispose requires.
        monitoringTaskCancellationTokenSource?.Dispose();
        monitoringTask?.Dispose();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks;

/// <summary>
/// Runs planned work items side by side, at most a given number at once, each writing to its own
/// log block. The failures of the items surface from the run as one exception when it ends.
/// </summary>
public static class OctoParallel
{
    public enum OnTaskFailure
    {
        /// <summary>A failed item changes nothing for the others.</summary>
        Continue,

        /// <summary>The items not started yet are still started after a failure.</summary>
        ContinueStartingNewTasks,

        /// <summary>No item is started after a failure; the running ones finish.</summary>
        StopEventually,

        /// <summary>No item is started after a failure and the running ones are cancelled.</summary>
        AbortAllActivities,

        /// <summary>No item is started after a failure; the running ones finish.</summary>
        InterruptOtherExecutions
    }

    /// <summary>
    /// Runs <paramref name="action"/> for every item, at most <paramref name="maxParallelism"/> at once,
    /// in the given order. Each item's log block is finished when its work ends; the blocks of items
    /// that never start are abandoned. With <paramref name="waitForLeftOversToComplete"/> the run
    /// returns only when every started item has ended, otherwise the first failure ends it at once.
    /// With <paramref name="executeInChildScope"/> each item runs on a task of its own, so what one
    /// item sets in its async context stays with it.
    /// </summary>
    public static async Task ForEach<T>(
        this IEnumerable<Planned<T>> items,
        int maxParallelism,
        Func<Planned<T>, CancellationToken, Task> action,
        ITaskLogFactory taskLogFactory,
        CancellationToken cancellationToken,
        OnTaskFailure onTaskFailure = OnTaskFailure.StopEventually,
        bool waitForLeftOversToComplete = false,
        bool executeInChildScope = false)
    {
        var queue = new Queue<Planned<T>>(items);
        var failures = new List<Exception>();
        var sync = new object();
        var stopStarting = false;
        var firstFailure = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var abort = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        bool TryTakeNext(out Planned<T> next)
        {
            lock (sync)
            {
                if (stopStarting || cancellationToken.IsCancellationRequested || queue.Count == 0)
                {
                    next = null!;
                    return false;
                }

                next = queue.Dequeue();
                return true;
            }
        }

        async Task RunItem(Planned<T> item)
        {
            try
            {
                if (executeInChildScope)
                    await Task.Run(() => action(item, abort.Token), abort.Token).ConfigureAwait(false);
                else
                    await action(item, abort.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException && abort.IsCancellationRequested)
                    item.TaskLog.Warn("Cancelled");
                else
                    item.TaskLog.Error(ex);

                lock (sync)
                {
                    failures.Add(ex);
                    if (onTaskFailure is OnTaskFailure.StopEventually or OnTaskFailure.AbortAllActivities or OnTaskFailure.InterruptOtherExecutions)
                        stopStarting = true;
                }

                if (onTaskFailure == OnTaskFailure.AbortAllActivities)
                    abort.Cancel();
                firstFailure.TrySetResult();
            }
            finally
            {
                taskLogFactory.Finish(item.TaskLog);
            }
        }

        async Task Worker()
        {
            while (TryTakeNext(out var item))
                await RunItem(item).ConfigureAwait(false);
        }

        var slots = Math.Max(1, Math.Min(maxParallelism, queue.Count));
        var workers = Task.WhenAll(Enumerable.Range(0, slots).Select(_ => Task.Run(Worker)));
        var ended = workers.ContinueWith(_ =>
        {
            lock (sync)
            {
                foreach (var notStarted in queue)
                    notStarted.TaskLog.Abandon();
                queue.Clear();
            }

            abort.Dispose();
        }, TaskScheduler.Default);

        if (waitForLeftOversToComplete)
            await ended.ConfigureAwait(false);
        else
            await Task.WhenAny(ended, firstFailure.Task).ConfigureAwait(false);

        Exception[] failed;
        lock (sync)
        {
            failed = workers.IsFaulted
                ? failures.Concat(workers.Exception!.InnerExceptions).ToArray()
                : failures.ToArray();
        }

        if (failed.Length == 1)
            ExceptionDispatchInfo.Capture(failed[0]).Throw();
        if (failed.Length > 1)
            throw new AggregateException(failed);

        cancellationToken.ThrowIfCancellationRequested();
    }
}

/*
 * Holds the live tracked objects and runs a loop, started by the constructor, that wakes every 10
 * seconds. Each pass takes a ToArray snapshot and runs the policies one after another over it.
 * Track subscribes to the wrapper's disposing event, so disposal removes the entry from the set.
 * Each policy gets a token that cancels after 10 seconds or at shutdown. A failing policy is
 * logged and the rest still run. Dispose cancels the loop.
 */
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using Serilog;

namespace Octopus.Core.Infrastructure.ResolutionTracking;

internal class ObjectLifetimeTrackerBackgroundWorker : IDisposable
{
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    static readonly TimeSpan IndividualPolicyTimeout = TimeSpan.FromSeconds(10);
    readonly ConcurrentBucket<LifetimeTrackedObject> lifeTimers = new();
    readonly CancellationTokenSource cancellationTokenSource = new();
    readonly ILogger logger;
    readonly ILifeTimerPolicy[] policies;

    public ObjectLifetimeTrackerBackgroundWorker(
        ILogger logger,
        ILifeTimerPolicy[] policies)
    {
        this.logger = logger;
        this.policies = policies;
        // The loop is started without being awaited, so it only begins once the worker has been
        // resolved.
        Task.Run(async () => await WorkerTask(cancellationTokenSource.Token));
    }

    internal void Track(LifetimeTrackedObject lifetimeTrackedObject)
    {
        // The handler casts the sender back to remove the exact wrapper that raised the event.
        lifetimeTrackedObject.OnDisposing += (sender, _) => lifeTimers.Remove((LifetimeTrackedObject)sender!);
        lifeTimers.Add(lifetimeTrackedObject);
    }

    async Task WorkerTask(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The first pass happens one interval after construction. Cancelling during the
                // delay throws OperationCanceledException, which ends the loop through the outer
                // catch.
                await Task.Delay(PollInterval, cancellationToken);

                var lifeTimersClone = lifeTimers.ToArray();
                // With nothing tracked, no policy runs in this pass.
                if (!lifeTimersClone.None())
                    foreach (var policy in policies)
                        using (var policyCts = new CancellationTokenSource(IndividualPolicyTimeout))
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, policyCts.Token))
                        {
                            try
                            {
                                // Every exception here is caught and logged, including
                                // cancellation, so one policy cannot stop the loop or the policies
                                // after it. After shutdown, the while condition ends the loop.
                                await policy.Execute(lifeTimersClone, cts.Token);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, "LifeTimer {LifeTimerPolicyName} policy execution failed",
                                    policy.GetType().Name);
                            }
                        }
            }
        }
        catch (OperationCanceledException)
        {
            // When the app is shutting down, the worker will cancel and expectedly end up here.
        }
    }

    public void Dispose()
    {
        // Cancelling before disposing signals the running loop; its delay or the while condition
        // then ends it.
        cancellationTokenSource.Cancel();
        cancellationTokenSource.Dispose();
    }
}

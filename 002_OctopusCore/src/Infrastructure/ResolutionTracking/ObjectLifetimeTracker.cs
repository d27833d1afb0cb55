/*
 * Starts lifetime monitoring for an object. It stamps the current UTC time and the ambient
 * correlation id, wraps the target, and hands the wrapper to the background worker. The wrapper is
 * also added to the injected disposables collection. Disposing the wrapper is what removes it from
 * the worker's set, so an entry that is never disposed keeps being aged and reported.
 */
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Util;
using Octopus.Time;

namespace Octopus.Core.Infrastructure.ResolutionTracking;

internal class ObjectLifetimeTracker : IObjectLifetimeTracker
{
    readonly ObjectLifetimeTrackerBackgroundWorker objectLifetimeTrackerBackgroundWorker;
    readonly ICorrelationIdProvider correlationIdProvider;
    readonly DisposableCollection disposables;
    readonly IClock clock;

    public ObjectLifetimeTracker(
        ObjectLifetimeTrackerBackgroundWorker objectLifetimeTrackerBackgroundWorker,
        IClock clock,
        ICorrelationIdProvider correlationIdProvider,
        DisposableCollection disposables)
    {
        this.objectLifetimeTrackerBackgroundWorker = objectLifetimeTrackerBackgroundWorker;
        this.correlationIdProvider = correlationIdProvider;
        this.disposables = disposables;
        this.clock = clock;
    }

    /// <summary>
    /// Every call builds a new wrapper. Tracking the same target twice therefore gives two entries,
    /// each counted and aged separately.
    /// </summary>
    public void Track<T>(T target) where T : class
    {
        var createdAt = clock.GetUtcTime();
        var correlationId = correlationIdProvider.CorrelationId;

        var lifetimeTrackedObject = new LifetimeTrackedObject(target, createdAt, correlationId);
        disposables.Add(lifetimeTrackedObject);

        objectLifetimeTrackerBackgroundWorker.Track(lifetimeTrackedObject);
    }
}

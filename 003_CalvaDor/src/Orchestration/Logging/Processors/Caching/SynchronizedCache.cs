using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Time;

namespace CalvaDor.Orchestration.Logging.Processors.Caching
{
    /// <summary>
    /// A cache keyed by string id. Entries that implement ICacheExpiry and have expired are evicted
    /// by a timer, by default one minute after the previous sweep finished.
    /// </summary>
    public class SynchronizedCache<T> : IDisposable
        where T : class
    {
        static readonly TimeSpan DefaultEvictionDelay = TimeSpan.FromMinutes(1);
        /// <summary>
        /// A period of -1 ms makes the timer fire once per Change call. Each sweep reschedules the
        /// next one, so sweeps never overlap.
        /// </summary>
        static readonly TimeSpan InfiniteTimeSpan = new TimeSpan(0, 0, 0, 0, -1);
        Timer evictionTimer;

        public SynchronizedCache(IClock clock)
            : this(clock, DefaultEvictionDelay)
        {
        }

        Dictionary<string, T> cache = new Dictionary<string, T>();
        readonly object mutatingTheCache = new object();

        public SynchronizedCache(IClock clock, TimeSpan evictionDelay)
        {
            evictionTimer = new Timer(_ =>
            {
                try
                {
                    DisposeAndEvictExpired(clock.GetUtcTime());
                }
                finally
                {
                    // The next sweep is rescheduled in the finally block, so an exception during
                    // eviction does not stop future sweeps.
                    ScheduleNextEviction(evictionDelay);
                }
            });
            ScheduleNextEviction(evictionDelay);
        }

        void ScheduleNextEviction(TimeSpan delay)
        {
            // 'Timer' is a peculiarly designed class. From MSDN:
            // Change the time at which the Timer callback method is called.
            // At some point after the specified dueTime, the Timer callback will be called
            // once, if the timer has a specified period. If the Timer was instantiated
            // with a specified value for period, then the Timer callback method will be
            // called repeatedly, according to the new timing. If the period argument is zero
            // (0) or Timeout.Infinite, then the Timer callback method will be called once.
            var timer = evictionTimer;
            if (timer == null)
                return;
            try
            {
                timer.Change(delay, InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // The cache has been disposed; no further sweeps are needed.
            }
        }

        /// <summary>
        /// The returned wrapper holds the monitor on the instance, and the caller must dispose it
        /// to release that monitor. The factory runs while the cache lock is held. A given id is
        /// created only once.
        /// </summary>
        public SynchronizedInstance<T> GetOrCreate(string id, Func<T> factory)
        {
            lock (mutatingTheCache)
            {
                T cachedInstance;
                if (cache.TryGetValue(id, out cachedInstance))
                {
                    return new SynchronizedInstance<T>(cachedInstance);
                }
                
                cachedInstance = factory();
                cache.Add(id, cachedInstance);

                return new SynchronizedInstance<T>(cachedInstance);
            }
        }
        
        public void DisposeAndEvictExpired(DateTimeOffset now)
        {
            // A null cache means the cache has already been disposed, so the call does nothing.
            if (cache == null)
                return;
            
            lock (mutatingTheCache)
            {
                if (cache == null)
                    return;
                // Entries that do not implement ICacheExpiry never expire here. They are removed
                // only by DisposeAndEvict or Dispose.
                foreach (var entry in cache.Where(x => x.Value is ICacheExpiry && ((ICacheExpiry)x.Value).Expires < now).ToArray())
                    SafelyDisposeAndEvict(entry.Key, entry.Value);
            }
        }

        public void DisposeAndEvict(string id)
        {
            if (cache == null)
                return;
            
            lock (mutatingTheCache)
            {
                T toBeDisposed;
                if (cache.TryGetValue(id, out toBeDisposed))
                    SafelyDisposeAndEvict(id, toBeDisposed);
            }
        }

        void SafelyDisposeAndEvict(string id, T instance)
        {
            // If we are currently using the instance, it's cached lifetime has expired, and
            // disposing it now could have unexpected consequences, best to let it finish it's
            // current operation and clean up the next time this cache is checked.
            try
            {
                lock (mutatingTheCache)
                {
                    // Taking the instance's monitor waits until any caller holding it has released
                    // it, and only then disposes the instance. Exceptions from disposal are
                    // swallowed, and in that case the entry is not removed.
                    using (new SynchronizedInstance<T>(instance))
                    {
                        (instance as IDisposable)?.Dispose();
                        cache.Remove(id);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        public void Dispose()
        {
            if (evictionTimer != null)
            {
                evictionTimer.Dispose();
                evictionTimer = null;
            }
            if (cache != null)
            {
                lock (mutatingTheCache)
                {
                    foreach (var entry in cache.ToArray())
                        SafelyDisposeAndEvict(entry.Key, entry.Value);

                    cache.Clear();
                    // Setting the cache to null makes later evict calls return early.
                    cache = null;
                }
            }
        }
    }
}

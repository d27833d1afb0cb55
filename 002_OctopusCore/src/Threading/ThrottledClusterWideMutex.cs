/*
 * Serializes work on a named resource across the cluster while capping how many such mutexes this
 * node holds at once. Acquire and AcquireAsync take three locks in a fixed order: a node-wide
 * mutex for the name, a slot in a throttle sized from the relational store's pool, and then the
 * cluster-wide mutex itself. They return one releaser that frees all three in reverse order. If
 * any step throws, the pieces already taken are released before the exception propagates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace Octopus.Core.Threading
{
    public class ThrottledClusterWideMutex(
        IRawRelationalStore relationalStore,
        ILogger logger,
        INonThrottledClusterWideMutex nonThrottledClusterWideMutex,
        INodeWideNamedMutexProvider nodeWideNamedMutexProvider)
        : IThrottledClusterWideMutex
    {
        /// <summary>
        /// A fifth of the store's MaxPoolSize, truncated and never below 1: a pool of 100 gives 20,
        /// a pool of 12 gives 2, and a pool of 4 gives 1. The throttle on the next line uses the
        /// same formula.
        /// </summary>
        public int MaxConcurrentMutexes { get; } = (int)Math.Max(1, relationalStore.MaxPoolSize * 0.2);
        readonly IThrottle throttle = new Throttle("Cluster-wide mutex", (int)Math.Max(1, relationalStore.MaxPoolSize * 0.2), logger);

        public override string ToString()
        {
            return $"{throttle} currently in-use";
        }

        public IDisposable Acquire(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog taskLog = null)
        {
            NodeWideNamedMutexProvider.HeldLock heldLock = null;
            IDisposable throttleReleaser = null;
            IDisposable clusterWideMutexReleaser = null;

            try
            {
                // Because the node-wide mutex is taken first, callers on this node that wait for
                // the same name queue here rather than each holding a throttle slot.
                heldLock = nodeWideNamedMutexProvider.TryAcquire("ThrottledClusterWideMutex:" + name, TimeSpan.FromSeconds(3), cancellationToken);
                // The first attempt waits 3 seconds. Each further attempt logs waitMessage, when a
                // task log is given, and then waits up to 60 seconds, repeating until the lock is
                // obtained.
                while (heldLock == null)
                {
                    taskLog?.Info(waitMessage);
                    heldLock = nodeWideNamedMutexProvider.TryAcquire("ThrottledClusterWideMutex:" + name, TimeSpan.FromSeconds(60), cancellationToken);
                }

                throttleReleaser = throttle.Wait(cancellationToken, taskLog);
                clusterWideMutexReleaser = nonThrottledClusterWideMutex.Acquire(name, cancellationToken).AsSync();

                return new ThrottledClusterWideMutexReleaser(name, heldLock, throttleReleaser, clusterWideMutexReleaser, logger);
            }
            catch
            {
                // Releases only what was taken, newest first, and then rethrows so the caller sees
                // the original failure.
                clusterWideMutexReleaser?.Dispose();
                throttleReleaser?.Dispose();
                heldLock?.Release();
                throw;
            }
        }

        public async Task<IDisposable> AcquireAsync(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog taskLog = null)
        {
            NodeWideNamedMutexProvider.HeldLock nodeWideMutexReleaser = null;
            IDisposable throttleReleaser = null;
            IDisposable clusterWideMutexReleaser = null;

            try
            {
                // Same sequence as Acquire, but awaited instead of blocking the thread.
                nodeWideMutexReleaser = await nodeWideNamedMutexProvider.TryAcquireAsync("ThrottledClusterWideMutex:" + name, TimeSpan.FromSeconds(3), cancellationToken);
                while (nodeWideMutexReleaser == null)
                {
                    taskLog?.Info(waitMessage);
                    nodeWideMutexReleaser = await nodeWideNamedMutexProvider.TryAcquireAsync("ThrottledClusterWideMutex:" + name, TimeSpan.FromSeconds(60), cancellationToken);
                }

                throttleReleaser = await throttle.WaitAsync(cancellationToken, taskLog);
                clusterWideMutexReleaser = await nonThrottledClusterWideMutex.Acquire(name, cancellationToken);

                return new ThrottledClusterWideMutexReleaser(name, nodeWideMutexReleaser, throttleReleaser, clusterWideMutexReleaser, logger);
            }
            catch
            {
                clusterWideMutexReleaser?.Dispose();
                throttleReleaser?.Dispose();
                nodeWideMutexReleaser?.Release();
                throw;
            }

        }

        class ThrottledClusterWideMutexReleaser(
            string name,
            NodeWideNamedMutexProvider.HeldLock nodeWideMutexReleaser,
            IDisposable throttleReleaser,
            IDisposable clusterWideMutexReleaser,
            ILogger logger)
            : IDisposable
        {
            /// <summary>
            /// Each release sits in its own try, so a failure in one is logged as a warning and the
            /// remaining locks are still released. The order is the reverse of acquisition.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    clusterWideMutexReleaser.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Exception thrown while disposing embedded cluster-wide mutex {Name}", name);
                }
                try
                {
                    throttleReleaser.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Exception thrown while disposing embedded throttle {Name}", name);
                }
                try
                {
                    nodeWideMutexReleaser.Release();
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Exception thrown while releasing embedded node-wide mutex {Name}", name);
                }
            }
        }
    }
}

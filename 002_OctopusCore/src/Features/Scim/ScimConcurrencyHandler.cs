using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Octopus.Core.Features.Scim
{
    /// <summary>
    /// Keeps one lock per team for its whole lifetime. Entries are never removed, so the map grows
    /// by one for each team id it has seen.
    /// </summary>
    public class ScimConcurrencyHandler : IDisposable
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> groupLocks = new();

        /// <summary>
        ///     Returns a unique per-team semaphore.
        ///     This allows us to handle each team one at a time to prevent concurrency issues when we handle SCIM members
        /// </summary>
        /// <param name="groupId">The id of the team. Should be safer than using the display name because it is immutable</param>
        public SemaphoreSlim GetTeamLock(string groupId)
        {
            // GetOrAdd can run the factory more than once under contention. Only one semaphore is
            // kept, and callers always receive that same one.
            return groupLocks.GetOrAdd(groupId, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Disposes every lock, so no lock handed out earlier may be used after this.
        /// </summary>
        public void Dispose()
        {
            foreach (var semaphoreSlim in groupLocks.Values)
            {
                semaphoreSlim.Dispose();
            }
        }
    }
}

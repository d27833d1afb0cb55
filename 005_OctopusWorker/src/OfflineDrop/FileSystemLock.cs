/*
 * Runs actions one at a time per path, ignoring case, through a shared map of lock objects; each
 * entry is removed when its action finishes.
 */
using System;
using System.Collections.Concurrent;

namespace Octopus.Worker.OfflineDrop
{
    class FileSystemLock
    {
        static readonly ConcurrentDictionary<string, object> FileSystemLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static void ExecuteInLock(string path, Action action)
        {
            while (true)
            {
                var updateLock = FileSystemLocks.GetOrAdd(path, new object());
                lock (updateLock)
                {
                    object current;
                    // The entry may have been removed or replaced while this caller waited, so it
                    // retries with the current object.
                    if (!FileSystemLocks.TryGetValue(path, out current) || !ReferenceEquals(current, updateLock))
                        continue;
                    try
                    {
                        action();
                    }
                    finally
                    {
                        // Later callers add a fresh object.
                        FileSystemLocks.TryRemove(path, out updateLock);
                    }
                    return;
                }
            }
        }
    }
}

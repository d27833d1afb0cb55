/*
 * Hands out one exclusive lock per name, creating it on demand and removing it once no holder or
 * waiter remains. The dictionary is guarded by its own monitor. A caller raises the lock's
 * reference count under that monitor and then blocks on the write lock outside it, so an entry
 * cannot be removed while someone is waiting for it. Disposing the object that LockFor returns
 * releases the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CalvaDor.Orchestration.Logging
{
    public class NamedLocks
    {
        readonly Dictionary<string, RefCountedLock> refCountedLocks = new();

        public IDisposable LockFor(string name)
        {
            RefCountedLock lockObject;
            lock (refCountedLocks)
            {
                if (!refCountedLocks.TryGetValue(name, out lockObject))
                {
                    lockObject = new RefCountedLock(name, refCountedLocks);
                    refCountedLocks[name] = lockObject;
                }

                lockObject.Acquire();
            }

            // Waiting happens outside the dictionary monitor, so a long hold on one name does not
            // stop callers from locking other names.
            lockObject.Enter();

            return lockObject;
        }

        public int Count()
        {
            lock (refCountedLocks)
            {
                return refCountedLocks.Count;
            }
        }

        /// <summary>
        /// The count includes both the current holder and any callers waiting in Enter. It is
        /// changed only under the dictionary monitor.
        /// </summary>
        class RefCountedLock : IDisposable
        {
            readonly string name;
            readonly Dictionary<string, RefCountedLock> refCountedLocks;
            readonly ReaderWriterLockSlim @lock;

            int numberOfRefs;

            public RefCountedLock(string name, Dictionary<string, RefCountedLock> refCountedLocks)
            {
                this.name = name;
                this.refCountedLocks = refCountedLocks;
                this.@lock = new ReaderWriterLockSlim();
                this.numberOfRefs = 0;
            }

            public void Acquire()
            {
                numberOfRefs++;
            }

            public void Enter()
            {
                // The ReaderWriterLockSlim is created with its default no-recursion policy, so a
                // thread that calls LockFor twice for the same name without disposing in between
                // gets a LockRecursionException.
                @lock.EnterWriteLock();
            }

            public void Dispose()
            {
                bool isLastRef;
                lock (refCountedLocks)
                {
                    numberOfRefs--;
                    isLastRef = numberOfRefs == 0;
                    if (isLastRef)
                    {
                        refCountedLocks.Remove(name);
                    }
                }

                // ReaderWriterLockSlim requires the exit to happen on the thread that entered, so
                // the returned object must be disposed on the thread that called LockFor.
                @lock.ExitWriteLock();

                // Uses the count as read inside the dictionary lock. The lock is disposed only when no
                // other caller holds a reference.
                if (isLastRef)
                {
                    @lock.Dispose();
                }
            }
        }
    }
}

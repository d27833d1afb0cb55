/*
 * Holds the Monitor lock on the wrapped instance from construction until Dispose.
 * SynchronizedCache hands these out, so a caller keeps others off the instance while it uses it,
 * and eviction waits for that caller to finish. Monitor locks are re-entrant, so the thread
 * already holding one can wrap the same instance again.
 */
using System;
using System.Threading;

namespace CalvaDor.Orchestration.Logging.Processors.Caching
{
    //A disposable class that uses the nuance of the if statement to
    //require usage "with" code block, for example:
    //using (new SynchronizedInstance(this))
    public class SynchronizedInstance<T> : IDisposable where T : class
    {
        readonly bool lockWasTaken;
        bool isDisposed;
        readonly T instance;

        public T Instance
        {
            get
            {
                if (isDisposed)
                    throw new ObjectDisposedException(
                        $"The Monitor on the {typeof(T).Name} instance has been released.");
                
                return instance;
            }
        }

        public SynchronizedInstance(T instance)
        {
            // Blocks until the lock is free. lockWasTaken becomes true only once the lock is
            // actually acquired, so Dispose never exits a lock this object does not hold.
            Monitor.Enter(instance, ref lockWasTaken);
            this.instance = instance;
        }

        ~SynchronizedInstance()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool isDiposing)
        {
            // The finalizer path passes false and never calls Monitor.Exit, because a Monitor lock
            // belongs to the thread that took it and finalizers run on another thread.
            if (isDiposing && lockWasTaken)
                Monitor.Exit(Instance);
            isDisposed = true;
        }
    }
}

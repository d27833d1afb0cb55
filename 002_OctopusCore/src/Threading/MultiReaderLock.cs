/*
 * Runs delegates under a readers-writer scheme: any number of reader delegates may run at once,
 * but a writer delegate runs alone. readerLock guards readerCount. The first reader to arrive
 * takes globalLock for all readers, and the last reader to leave gives it back. Writers hold
 * globalLock for their whole call.
 */
using System;
using System.Threading;

namespace Octopus.Core.Threading;

public class MultiReaderLock : IDisposable
{
    readonly Semaphore readerLock = new(1, 1);
    /// <summary>
    /// This is a Semaphore rather than a Mutex because a Semaphore has no owning thread, so the
    /// last reader can release it on a different thread from the first reader that took it.
    /// </summary>
    readonly Semaphore globalLock = new(1, 1);
    int readerCount;

    public T GetReaderLockAndExecute<T>(Func<T> func)
    {
        try
        {
            readerLock.WaitOne();
            readerCount++;
            if (readerCount == 1)
                globalLock.WaitOne();
            readerLock.Release();

            return func.Invoke();
        }
        finally
        {
            readerLock.WaitOne();
            readerCount--;
            if (readerCount == 0)
                globalLock.Release();
            readerLock.Release();
        }
    }

    public void GetReaderLockAndExecute(Action action)
    {
        try
        {
            readerLock.WaitOne();
            readerCount++;
            if (readerCount == 1)
                globalLock.WaitOne();
            readerLock.Release();

            action.Invoke();
        }
        finally
        {
            readerLock.WaitOne();
            readerCount--;
            if (readerCount == 0)
                globalLock.Release();
            readerLock.Release();
        }
    }

    public T GetWriterLockAndExecute<T>(Func<T> func)
    {
        try
        {
            globalLock.WaitOne();
            return func.Invoke();
        }
        finally
        {
            globalLock.Release();
        }
    }

    public void GetWriterLockAndExecute(Action action)
    {
        try
        {
            globalLock.WaitOne();
            action.Invoke();
        }
        finally
        {
            globalLock.Release();
        }
    }

    public void Dispose()
    {
        readerLock.Dispose();
        globalLock.Dispose();
    }
}

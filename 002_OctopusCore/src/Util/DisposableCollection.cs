using System;
using System.Collections.Generic;

namespace Octopus.Core.Util
{
    /// <summary>
    /// Holds things to dispose together: disposing the collection disposes each item added, the
    /// last added first. Items added after that are disposed at once. It can be made empty with a
    /// collection expression (<c>[]</c>), so it enumerates the items it holds. Disposed
    /// asynchronously (<c>await using</c>), an item that is also IAsyncDisposable is disposed that way.
    /// </summary>
    public class DisposableCollection : IDisposable, IAsyncDisposable, IEnumerable<IDisposable>
    {
        readonly object gate = new();
        readonly List<IDisposable> items = new();
        bool disposed;

        /// <summary>
        /// Returns the item, so it can be added where it is made.
        /// </summary>
        public T Add<T>(T item) where T : IDisposable
        {
            lock (gate)
            {
                if (!disposed)
                {
                    items.Add(item);
                    return item;
                }
            }

            item.Dispose();
            return item;
        }

        public IEnumerator<IDisposable> GetEnumerator()
        {
            IDisposable[] snapshot;
            lock (gate)
            {
                snapshot = items.ToArray();
            }
            return ((IEnumerable<IDisposable>)snapshot).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            var toDispose = TakeForDisposal();
            if (toDispose == null)
                return;

            List<Exception>? errors = null;
            for (var i = toDispose.Length - 1; i >= 0; i--)
            {
                try
                {
                    toDispose[i].Dispose();
                }
                catch (Exception ex)
                {
                    (errors ??= new List<Exception>()).Add(ex);
                }
            }

            if (errors != null)
                throw new AggregateException(errors);
        }

        public async ValueTask DisposeAsync()
        {
            var toDispose = TakeForDisposal();
            if (toDispose == null)
                return;

            List<Exception>? errors = null;
            for (var i = toDispose.Length - 1; i >= 0; i--)
            {
                try
                {
                    if (toDispose[i] is IAsyncDisposable asyncDisposable)
                        await asyncDisposable.DisposeAsync();
                    else
                        toDispose[i].Dispose();
                }
                catch (Exception ex)
                {
                    (errors ??= new List<Exception>()).Add(ex);
                }
            }

            if (errors != null)
                throw new AggregateException(errors);
        }

        IDisposable[]? TakeForDisposal()
        {
            lock (gate)
            {
                if (disposed)
                    return null;
                disposed = true;
                var toDispose = items.ToArray();
                items.Clear();
                return toDispose;
            }
        }
    }
}

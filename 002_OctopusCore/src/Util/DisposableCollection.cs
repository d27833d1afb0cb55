using System;
using System.Collections.Generic;

namespace Octopus.Core.Util
{
    /// <summary>
    /// Holds things to dispose together: disposing the collection disposes each item added, the
    /// last added first. Items added after that are disposed at once.
    /// </summary>
    public class DisposableCollection : IDisposable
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

        public void Dispose()
        {
            IDisposable[] toDispose;
            lock (gate)
            {
                if (disposed)
                    return;
                disposed = true;
                toDispose = items.ToArray();
                items.Clear();
            }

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
    }
}

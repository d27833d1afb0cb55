/*
 * Caches documents of type T by id. The first Get reads the whole table into a concurrent
 * dictionary in one transaction. Later lookups of ids not found there are loaded one at a time and
 * added. Nothing in this class removes or refreshes entries, so a cached document stays as first
 * read for the life of the lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Util
{
    public class AutoLoadingDocumentLookup<T> where T : class, ICanBeFullTableCached
    {
        private readonly IOctopusRelationalStore store;
        private readonly Lazy<ConcurrentDictionary<string, Entry>> items;

        public AutoLoadingDocumentLookup(IOctopusRelationalStore store)
        {
            this.store = store;
            // Lazy defers the full-table query until the first Get, and with default Lazy
            // thread-safety only one thread runs it.
            items = new Lazy<ConcurrentDictionary<string, Entry>>(() =>
            {
                using (var transaction = store.BeginTransaction($"AutoLoadingDocumentLookup.ctor"))
                {
                    return new ConcurrentDictionary<string, Entry>(
                        transaction.Query<T>()
                                .ToDictionary(
                                    m => m.Id,
                                    m => new Entry(m)));
                }
            });
        }

        public T Get(string id)
        {
            // Under concurrency, GetOrAdd may call Load more than once for the same id, but only
            // one Entry is stored and returned to all callers.
            return items.Value.GetOrAdd(id, Load).Value;
        }

        Entry Load(string id)
        {
            using (var transaction = store.BeginTransaction($"AutoLoadingDocumentLookup.Load"))
            {
                return new Entry(transaction.Load<T, string>(id));
            }
        }

        /// <summary>
        /// Wrapping the document lets the dictionary hold an entry even when Load gives null, so
        /// that id is not queried again.
        /// </summary>
        class Entry
        {
            public Entry(T value)
            {
                Value = value;
            }

            public T Value { get; }
        }
    }
}

/*
 * Runs an ordered list of document-store initializers against one store, lets callers block until
 * the store's non-automatic indexes are no longer stale, and disposes the store on Stop.
 * Initialize runs the initializers in array order, so whoever builds the array decides the seeding
 * sequence.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Octopus.Platform.Documents.Persistence;
using Raven.Abstractions.Data;
using Raven.Client;

namespace CalvaDor.Storage.Initialization
{
    public class StoreInitializer : IStoreInitializer
    {
        readonly IDocumentStore store;
        readonly IInitializeDocumentStore[] initializers;

        public StoreInitializer(IDocumentStore store, IInitializeDocumentStore[] initializers)
        {
            this.store = store;
            this.initializers = initializers;
        }

        public void Initialize()
        {
            foreach (var initializer in initializers)
                initializer.Initialize(store);
        }

        public void WaitForIndexes()
        {
            var timer = Stopwatch.StartNew();
            while (timer.Elapsed < TimeSpan.FromMinutes(10))
            {
                var stats = store.DatabaseCommands.GetStatistics();
                // Null names and index names beginning with "Auto" are ignored. The check repeats
                // once a second for up to ten minutes, and on timeout the loop ends and the method
                // returns without signalling it.
                var staleIndexes = stats.StaleIndexes.Where(index => index != null && !index.StartsWith("Auto"));
                if (!staleIndexes.Any()) return;
                Thread.Sleep(1000);
            }
        }

        public void Stop()
        {
            store.Dispose();
        }
    }
}

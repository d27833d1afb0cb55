/*
 * Runs each registered document-store initializer against the shared store in array order, and
 * disposes the store on Stop, after which the store can no longer be used.
 */
using Raven.Client;

namespace Octopus.Core.Persistance
{
    public class StoreInitializer : IStoreInitializer
    {
        private readonly IDocumentStore store;
        private readonly IInitializeDocumentStore[] initializers;

        public StoreInitializer(IDocumentStore store, IInitializeDocumentStore[] initializers)
        {
            this.store = store;
            this.initializers = initializers;
        }

        public void Initialize()
        {
            foreach (var initializer in initializers)
            {
                initializer.Initialize(store);
            }
        }

        public void Stop()
        {
            store.Dispose();
        }
    }
}

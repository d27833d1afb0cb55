/*
 * Runs each injected document-store initializer against one shared store, in array order, and
 * disposes that store when Stop is called. Initialize has to come before Stop, because calling it
 * afterwards would hand the initializers a store that has already been disposed.
 */
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Persistence;
using CalvaDor.Licensing;
using Raven.Client;

namespace CalvaDor.Storage
{
    public class StoreInitializer : IStoreInitializer
    {
        readonly IDocumentStore store;
        readonly IInitializeDocumentStore[] initializers;
        readonly ILicenseComplianceChecker licenseComplianceChecker;
        readonly ILog log = Log.Octopus();

        public StoreInitializer(IDocumentStore store, IInitializeDocumentStore[] initializers, ILicenseComplianceChecker licenseComplianceChecker)
        {
            this.store = store;
            this.initializers = initializers;
            this.licenseComplianceChecker = licenseComplianceChecker;
        }
        
        public void Initialize()
        {
            foreach (var initializer in initializers)
                initializer.Initialize(store);

        }

        public void Stop()
        {
            // Disposes the store for every holder of this instance, so no further sessions should
            // be opened from it.
            store.Dispose();
        }
    }
}

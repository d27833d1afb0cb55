/*
 * Creates a default upgrade-availability document under its singleton id when none exists, and
 * does nothing once one does.
 */
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Installation;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class UpgradeAvailabilityInitializer : IInitializeDocumentStore
    {
        private readonly ILog log = Log.Octopus();
        
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var upgradeAvailability = session.Load<UpgradeAvailability>(UpgradeAvailability.SingletonId);
                // An existing document is kept as it is, so values written into it later survive
                // restarts. Only a missing document is replaced by a freshly constructed default.
                if (upgradeAvailability != null)
                    return;

                log.Info("Creating default upgrade availability");
                upgradeAvailability = new UpgradeAvailability();
                session.Store(upgradeAvailability, UpgradeAvailability.SingletonId);
                session.SaveChanges();
            }
        }
    }
}

/*
 * Stores a default UpgradeAvailability document under its singleton id when none exists. Its
 * initial values come from the constructor, and an existing document is left unchanged.
 */
using Octopus.Core.Model.Security;
using Octopus.Core.Persistance;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultUpgradeAvailabilityInstaller : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var config = session.Load<UpgradeAvailability>(UpgradeAvailability.SingletonId);
                if (config != null)
                    return;

                config = new UpgradeAvailability();
                session.Store(config, UpgradeAvailability.SingletonId);
                session.SaveChanges();
            }
        }
    }
}

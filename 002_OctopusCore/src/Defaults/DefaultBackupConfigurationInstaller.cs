/*
 * Creates the singleton backup configuration document if it is absent. It points backups at a
 * folder under the embedded database storage path, and leaves any existing configuration
 * untouched.
 */
using System.IO;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Configuration;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultBackupConfigurationInstaller : IInitializeDocumentStore
    {
        private readonly IOctopusConfiguration configuration;

        public DefaultBackupConfigurationInstaller(IOctopusConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var config = session.Load<BackupConfiguration>(BackupConfiguration.SingletonId);
                if (config != null)
                    return;

                config = new BackupConfiguration();
                // For example, a storage path of "Data" gives a backup directory of
                // "Data\Backups"; only the default is set here.
                config.BackupToDirectory = Path.Combine(configuration.EmbeddedDatabaseStoragePath, "Backups");
                session.Store(config, BackupConfiguration.SingletonId);
                // Nothing is written until SaveChanges, so the Store call alone would leave the
                // store empty.
                session.SaveChanges();
            }
        }
    }
}

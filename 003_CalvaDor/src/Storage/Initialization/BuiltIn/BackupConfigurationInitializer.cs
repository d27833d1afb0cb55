/*
 * On store initialization, creates the singleton BackupConfiguration when it is missing. Its
 * backup directory is a Backups folder under the home directory, and it is switched to manual-only
 * when storage configuration disables backups by default. An existing configuration is left
 * untouched, so user changes persist across restarts.
 */
using System;
using System.IO;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Backup;
using Octopus.Platform.Documents.Persistence;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class BackupConfigurationInitializer : IInitializeDocumentStore
    {
        private readonly IHomeConfiguration configuration;
        private readonly ICalvaDorStorageConfiguration storageConfiguration;
        private readonly ILog log = Log.Octopus();

        public BackupConfigurationInitializer(IHomeConfiguration configuration, ICalvaDorStorageConfiguration storageConfiguration)
        {
            this.configuration = configuration;
            this.storageConfiguration = storageConfiguration;
        }

        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var backupConfiguration = session.Load<BackupConfiguration>(BackupConfiguration.SingletonId);
                if (backupConfiguration != null)
                    return;

                log.Info("Creating default backup configuration");
                // The schedule is seeded with the local current time.
                backupConfiguration = new BackupConfiguration(DateTimeOffset.Now);
                // For example, a home directory of D:\Home gives D:\Home\Backups.
                backupConfiguration.BackupToDirectory = Path.Combine(configuration.HomeDirectory, "Backups");

                if (!storageConfiguration.BackupsEnabledByDefault)
                    backupConfiguration.ManualBackupsOnly();

                // The document is stored under SingletonId, the same id that
                // BackupDatabase.Trigger loads.
                session.Store(backupConfiguration, BackupConfiguration.SingletonId);
                session.SaveChanges();
            }
        }
    }
}

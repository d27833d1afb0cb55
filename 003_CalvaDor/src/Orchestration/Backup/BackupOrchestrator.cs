/*
 * Handles a StartBackupCommand as a transient actor. It loads the singleton backup configuration
 * from the document store, builds a timestamped file path, exports the database to it, and then,
 * unless retention says to keep everything, deletes the oldest .octobak files beyond the
 * configured count. Progress and messages are reported through the supervised activity registered
 * in the constructor, which also marks the run as succeeded.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Backup;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Backup;
using Octopus.Platform.Util;
using CalvaDor.Storage.ImportExport;
using Octopus.Shared.Time;
using Pipefish;
using Raven.Client;

namespace CalvaDor.Orchestration.Backup
{
    [Description("Backup")]
    public class BackupOrchestrator : TransientActor,
        ICreatedByAsync<StartBackupCommand>,
        IReceiveAsync<StartBackupCommand>
    {
        /// <summary>
        /// This is the aspect every progress update and log line goes through, and it marks the
        /// final success.
        /// </summary>
        readonly ISupervisedActivity supervised;
        readonly IExporter exporter;
        readonly IDocumentStore store;
        readonly IClock clock;
        readonly IOctopusFileSystem fileSystem;

        public BackupOrchestrator(IExporter exporter, IDocumentStore store, IClock clock, IOctopusFileSystem fileSystem)
        {
            supervised = RegisterAspect<SupervisedActivity>();
            this.exporter = exporter;
            this.store = store;
            this.clock = clock;
            this.fileSystem = fileSystem;
        }

        public async Task ReceiveAsync(StartBackupCommand command)
        {
            // Progress moves through fixed milestones of 5, 10 and 20 before the export, which
            // takes up the rest.
            var progress = 5;
            supervised.Activity.UpdateProgress(progress, "Loading backup configuration");
            supervised.Activity.Info("Loading backup configuration");
            var backupConfig = await LoadBackupConfiguration();

            progress = 10;

            supervised.Activity.UpdateProgress(progress, "Getting backup path");
            var outputPath = GetBackupPath(backupConfig);
            supervised.Activity.Info($"The database will be backed up to: {outputPath}");

            progress = 20;
            supervised.Activity.UpdateProgress(progress, "Performing RavenDB export");
            await exporter.Export(outputPath);

            if (!backupConfig.Retention.ShouldKeepForever)
            {
                supervised.Activity.Info("Cleaning up old backups");
                // The cleanup resolves the directory the same way GetBackupPath does, so the file
                // just written is counted among the backups to keep.
                CleanOldBackups(PathHelper.ResolveRelativeDirectoryPath(backupConfig.BackupToDirectory), backupConfig.Retention.QuantityToKeep);
            }

            supervised.SucceedWithInfo("Backup complete");
        }

        void CleanOldBackups(string backupDirectory, int quantityToKeep)
        {
            var filesInBackupDirectory = fileSystem.EnumerateFiles(backupDirectory, "*.octobak").ToList();

            // Files are ordered by full path, newest first, because the timestamped names sort
            // lexically in time order. For example, with three files and QuantityToKeep = 2, the
            // oldest file is skipped past and deleted. A count of 0 deletes every file, including
            // the new one.
            var backupsToForget = filesInBackupDirectory.
                OrderByDescending(f => f).
                Skip(quantityToKeep);

            foreach (var file in backupsToForget)
            {
                supervised.Activity.Info("The database backup " + file + " is outside the retention policy and will be deleted");
                fileSystem.DeleteFile(file);
            }
        }

        async Task<BackupConfiguration> LoadBackupConfiguration()
        {
            // The session is disposed as soon as the configuration document is loaded.
            using (var session = store.SafeOpenAsyncSession())
            {
                return await session.LoadAsync<BackupConfiguration>(BackupConfiguration.SingletonId);
            }
        }

        string GetBackupPath(BackupConfiguration backupConfig)
        {
            // The timestamp uses local time with a 24-hour clock and second resolution, giving an
            // eight-digit date, a dash, then six time digits.
            var filename = clock.GetLocalTime().ToString("yyyyMMdd-HHmmss") + ".octobak";

            // The export path resolves a relative directory, as cleanup does, so the two
            // point to the same place.
            var path = Path.Combine(PathHelper.ResolveRelativeDirectoryPath(backupConfig.BackupToDirectory), filename);
            return path;
        }
    }
}

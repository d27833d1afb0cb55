/*
 * Backs up the database as an activity. Execute reads the singleton backup configuration in a
 * session and builds a timestamped file path under the configured directory. It then hands the
 * export to StartNew and awaits it, logging the path before the export and a completion line after
 * it. The nested Message adds no fields to the start-controller message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Activities;
using Octopus.Shared.Time;
using Octopus.Shared.Util;
using Raven.Client;

namespace CalvaDor.Tasks.Backup
{
    public class BackupControllerActivity : Activity<BackupControllerActivity.Message>
    {
        private readonly IUnitOfWorkFactory unitOfWork;
        private readonly IExporter exporter;
        private readonly IClock clock;

        public BackupControllerActivity(IUnitOfWorkFactory unitOfWork, IExporter exporter, IClock clock)
        {
            this.unitOfWork = unitOfWork;
            this.exporter = exporter;
            this.clock = clock;
        }

        public override async Task Execute(Message message)
        {
            var backupConfig = GetBackupConfiguration();

            var filePath = GetBackupPath(backupConfig);

            Log.Info("The database will be backed up to: " + filePath);
            // Because the export is awaited, "Backup complete" is logged only after the export
            // work has finished.
            await StartNew(() => exporter.Export(filePath));
            Log.Info("Backup complete");
        }

        private string GetBackupPath(BackupConfiguration backupConfig)
        {
            var backupDateTime = clock.GetLocalTime();
            // A local time of 14:07:09 gives a name ending in "-140709.octobak". The year-first
            // pattern makes names sort by time, and two backups in the same second get the same
            // name.
            var backupFile = backupDateTime.ToString("yyyyMMdd-HHmmss") + ".octobak";

            // A relative backup directory is made absolute before the file name is appended.
            var backupPath = PathHelper.MakeRelativePathAbsolute(backupConfig.BackupToDirectory);
            return Path.Combine(backupPath, backupFile);
        }

        private BackupConfiguration GetBackupConfiguration()
        {
            BackupConfiguration config = null;
            // The loaded configuration leaves the session through the captured local.
            unitOfWork.InSession(session => config = session.Load<BackupConfiguration>(BackupConfiguration.SingletonId));
            return config;
        }

        public class Message : StartControllerMessage
        {
        }
    }
}

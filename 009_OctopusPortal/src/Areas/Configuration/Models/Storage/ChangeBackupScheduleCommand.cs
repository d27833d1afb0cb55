/*
 * Saves the backup directory and automatic backup settings to the singleton backup configuration,
 * and only an Octopus administrator may do this. The posted whole-hour values become TimeSpans.
 * These are given to ChangeSchedule only when automatic backup is on, so turning it off keeps the
 * previous schedule.
 */
using System;
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Storage
{
    public class ChangeBackupScheduleCommand
    {
        readonly IDocumentSession session;

        public ChangeBackupScheduleCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(ChangeBackupSchedulePostModel model)
        {
            // Checked before anything is loaded or changed, so a refused user leaves nothing
            // pending in the session.
            OctopusPrincipal.Current.VerifyIsOctopusAdministrator();

            var configuration = session.Load<BackupConfiguration>(BackupConfiguration.SingletonId);
            configuration.BackupToDirectory  = model.BackupToDirectory;
            configuration.BackupAutomatically = model.BackupAutomatically;
            if (configuration.BackupAutomatically)
            {
                var repeatEvery = TimeSpan.FromHours(model.BackupEvery);
                var startingFrom = TimeSpan.FromHours(model.StartingFrom);
                // For example BackupEvery 4 and StartingFrom 2 pass a 2-hour start offset and a
                // 4-hour repeat, with the current time as reference.
                configuration.ChangeSchedule(DateTimeOffset.Now, startingFrom, repeatEvery);
            }

            session.SaveChanges();
        }
    }
}

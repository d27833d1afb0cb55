/*
 * Applies a client's backup settings to the stored singleton configuration, checks the
 * automatic-backup rules, records a change event and saves. Incoming fields are mapped onto the
 * loaded document first. The automatic flag then decides whether AutomaticBackupSchedule or
 * ManualBackupsOnly is applied.
 */
using System;
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Backup;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Octopus.Platform.Security;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;
using Raven.Client;

namespace CalvaDor.Web.Api.Actions
{
    public class BackupConfigurationUpdateAction : CustomActionResponder<BackupConfigurationUpdateAction>
    {
        readonly IDocumentSession session;
        readonly IEventStore eventStore;

        public BackupConfigurationUpdateAction(IDocumentSession session, IEventStore eventStore)
        {
            this.session = session;
            this.eventStore = eventStore;
        }

        protected override Response Execute()
        {
            var config = BindAndValidate<BackupConfigurationResource>();
            if (!ModelValidationResult.IsValid)
                return ErrorResponse.BadRequest(ModelValidationResult);

            var configuration = session.LoadRequired<BackupConfiguration>(BackupConfiguration.SingletonId);
            ResourceMapper.ApplyToExisting(config, configuration);

            // When automatic backups are not requested, ManualBackupsOnly is called only if the
            // document had them on; an already manual configuration is left as mapped.
            if(config.BackupAutomatically)
            {
                var startFrom = config.StartingFrom;
                // The start is an offset within a day: 00:00 up to just under 24:00 passes, while
                // a missing value, a negative one or exactly 24:00 is rejected.
                if(!startFrom.HasValue || startFrom < TimeSpan.Zero || startFrom >= TimeSpan.FromHours(24))
                    return ErrorResponse.BadRequest("The start time must be greater than or equal to zero and less than 24 hours.");
                var backupEvery = config.BackupEvery;
                // A missing or zero interval is refused, so the Value reads below always see a
                // positive period.
                if(!backupEvery.HasValue || backupEvery <= TimeSpan.Zero)
                    return ErrorResponse.BadRequest("The backup interval must be greater than zero hours.");
                // Retention is read from the loaded document, so automatic backups are refused
                // whenever the stored retention counts days.
                if(configuration.Retention.Unit == RetentionUnit.Days)
                    return ErrorResponse.BadRequest("The backup retention must be set to items, not days");
                // A new schedule is computed from the current local time when the document did not
                // back up automatically, or its interval or start differs; otherwise the existing
                // schedule stays.
                if(!configuration.BackupAutomatically || backupEvery != configuration.BackupEvery || startFrom != configuration.StartingFrom)
                    configuration.AutomaticBackupSchedule(DateTimeOffset.Now, config.StartingFrom.Value, config.BackupEvery.Value);
            }
            else if(configuration.BackupAutomatically)
                configuration.ManualBackupsOnly();

            // The event store is handed the same session before SaveChanges runs; on the
            // BadRequest returns above, neither the event nor SaveChanges is reached.
            eventStore.Store(session, Event.Build(EventCategory.Changed)
                .Append("Backup Configuration was changed.")
                .Build(),
                configuration,
                OctopusPrincipal);

            session.SaveChanges();
            return Response.AsOctopusJson(ResourceMapper.ConvertTo<BackupConfigurationResource>(configuration, ResourceMapperMode.Full), HttpStatusCode.OK);
        }
    }
}

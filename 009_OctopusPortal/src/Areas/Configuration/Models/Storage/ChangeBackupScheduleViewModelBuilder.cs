/*
 * Builds the backup schedule form. Build copies the singleton backup configuration into a new
 * model. It converts the stored TimeSpans to whole hours, and the int cast drops any fraction, so
 * 1.5 hours becomes 1. Build then calls Rebuild. Rebuild only regenerates the two option lists, so
 * it can also redisplay a posted model after validation fails, without reloading the
 * configuration. Both lists use invariant-culture numbers as values, and the model's current hours
 * are passed to WithSelection as strings in the same format.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application.Extensions;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Storage
{
    public class ChangeBackupScheduleViewModelBuilder
    {
        readonly IDocumentSession session;

        public ChangeBackupScheduleViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public ChangeBackupScheduleViewModel Build()
        {
            var configuration = session.Load<BackupConfiguration>(BackupConfiguration.SingletonId);
            var model = new ChangeBackupScheduleViewModel();

            model.BackupToDirectory = configuration.BackupToDirectory;
            model.BackupAutomatically = configuration.BackupAutomatically;
            model.BackupEvery = (int) configuration.BackupEvery.TotalHours;
            model.StartingFrom = (int) configuration.StartingFrom.TotalHours;
            return Rebuild(model);
        }

        public ChangeBackupScheduleViewModel Rebuild(ChangeBackupScheduleViewModel model)
        {
            // 24 options, with values "0" to "23"; the text adds the hour to today's midnight and
            // prints a 12-hour time, so 13 shows as 01:00 with the afternoon designator.
            model.StartOptions = Enumerable.Range(0, 24)
                .Select(i => new {AVal = i.ToString(CultureInfo.InvariantCulture), AText = string.Format("{0:hh\\:mm tt}", DateTime.Today.Add(TimeSpan.FromHours(i)))})
                .Select(x => new SelectListItem {Value = x.AVal, Text = x.AText} )
                .WithSelection(model.StartingFrom.ToString(CultureInfo.InvariantCulture))
                .ToList();
                
            // A fixed set of intervals; a stored interval outside it, such as 6, has no matching
            // option.
            model.RepeatOptions = new[] { 1, 2, 4, 8, 12, 24, 36, 48 }
                .Select(i => new { AVal = i.ToString(CultureInfo.InvariantCulture), AText = i == 1 ? i + " hour" : i + " hours" })
                .Select(x => new SelectListItem {Value = x.AVal, Text = x.AText })
                .WithSelection(model.BackupEvery.ToString(CultureInfo.InvariantCulture))
                .ToList();

            return model;
        }
    }
}

/*
 * Data for the storage page: the database studio link, backup settings, the formatted schedule,
 * the next due time and database statistics.
 */
using System;
using Raven.Abstractions.Data;

namespace Octopus.Portal.Areas.Configuration.Models.Storage
{
    public class IndexModel
    {
        public string Url { get; set; }
        public string BackupToDirectory { get; set; }
        public string BackupSchedule { get; set; }
        public bool BackupAutomatically { get; set; }
        public DateTimeOffset NextDue { get; set; }

        public DatabaseStatistics Statistics { get; set; }
    }
}

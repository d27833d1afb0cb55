/*
 * Holds the backup settings and schedule. Backups recur every BackupEvery, counted from a daily
 * local start time, and NextDue is the first run at or after now. A new instance backs up
 * automatically every 4 hours starting at midnight.
 */
using System;
using Newtonsoft.Json;

namespace Octopus.Core.Model
{
    public class BackupConfiguration
    {
        public static string SingletonId = "backup";

        public BackupConfiguration()
        {
            BackupAutomatically = true;
            BackupEvery = TimeSpan.FromHours(4);
            StartingFrom = TimeSpan.FromHours(0);
        }

        public string Id { get; set; }

        public bool BackupAutomatically { get; set; }

        public string BackupToDirectory { get; set; }

        public TimeSpan BackupEvery { get; protected set; }

        // The first backup should occur today, at this time (local), and then recur every `BackupEvery` hours
        public TimeSpan StartingFrom { get; protected set; }

        public DateTimeOffset NextDue { get; protected set; }

        public bool IsOverdue(DateTimeOffset now)
        {
            return NextDue <= now;
        }

        public void ChangeSchedule(DateTimeOffset now, TimeSpan starting, TimeSpan repeat)
        {
            StartingFrom = starting;
            BackupEvery = repeat;
            Next(now);
        }

        /// <summary>
        /// Starts at today's local date plus StartingFrom and steps forward by BackupEvery until it
        /// reaches now. For example, at 10:30 with a start of 0h and an interval of 4h, NextDue
        /// becomes 12:00. BackupEvery must be positive for the loop to finish.
        /// </summary>
        public void Next(DateTimeOffset now)
        {
            var d = now.ToLocalTime().Date.Add(StartingFrom);

            while (d < now)
            {
                d = d.Add(BackupEvery);
            }

            NextDue = d;
        }

    }
}

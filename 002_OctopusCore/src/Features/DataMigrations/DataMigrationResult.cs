/*
 * Holds the outcome of one migration batch: either finished, with the next run time set to the
 * maximum value, or unfinished, with the next run time converted to UTC.
 */
using System;

namespace Octopus.Core.Features.DataMigrations
{
    public class DataMigrationResult
    {
        DataMigrationResult(bool wasLastBatch, DateTimeOffset nextRunTime)
        {
            WasLastBatch = wasLastBatch;
            NextRunTime = nextRunTime;
        }

        public bool WasLastBatch { get; }
        public DateTimeOffset NextRunTime { get; }

        public static DataMigrationResult MigrationCompleted()
        {
            return new(true, DateTimeOffset.MaxValue);
        }

        public static DataMigrationResult RunAgainAfter(DateTimeOffset nextRunTime)
        {
            return new(false, nextRunTime.ToUniversalTime());
        }
    }
}

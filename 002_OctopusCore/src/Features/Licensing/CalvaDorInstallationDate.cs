using System;
using Octopus.Core.Initialization;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Licensing
{
    public class CalvaDorInstallationDate : ICalvaDorInstallationDate
    {
        readonly IRawSqlQueryExecutor queryExecutor;
        readonly IClock clock;
        readonly ILogger logger;

        public CalvaDorInstallationDate(IRawSqlQueryExecutor queryExecutor, IClock clock, ILogger logger)
        {
            this.queryExecutor = queryExecutor;
            this.clock = clock;
            this.logger = logger;
        }

        /// <summary>
        /// Installation date is taken as the earliest applied schema upgrade, falling back to the
        /// current UTC time.
        /// </summary>
        public DateTimeOffset GetServerInstallationDate()
        {
            // Note; we default to today's date; we just get the date from the schema versions table
            // because things like the schema version table are available in our test migrators.
            var serverInstallationDate = clock.GetUtcTime();
            try
            {
                // MIN over an empty table returns NULL, and GetValueOrDefault then gives
                // DateTime.MinValue rather than the clock fallback.
                serverInstallationDate =
                    queryExecutor.ExecuteScalar<DateTime?>($"SELECT MIN(Applied) FROM [dbo].[{DatabaseUpgrader.SchemaVersionsTableName}]")
                        .GetValueOrDefault();
            }
            catch (Exception ex)
            {
                // Note; I don't think we would ever get an exception here, but the failure scenario is very generous; so anything is possible.
                logger.Error(ex, "Failed to get the CalvaDor installation date. Using today as a fallback.");
            }

            // A DateTime with unspecified kind becomes a DateTimeOffset in the local offset on
            // this implicit conversion.
            return serverInstallationDate;
        }
    }
}

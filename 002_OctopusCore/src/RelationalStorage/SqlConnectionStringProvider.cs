/*
 * Produces the SQL Server connection string for the relational store by layering settings over a
 * raw string. GetConnectionString parses the raw string and sets the application name when one is
 * given. It then scales the pool size while it still equals the default and lets an environment
 * variable override that size. Finally it applies timeout and retry values through
 * OverrideConnectionStringPropertyValueIfNotSet and passes the built string through
 * SqlAlias.Aliases.Map. The extension method fixes the application name to the product version and
 * the retry count to 3.
 */
using System;
using Microsoft.Data.SqlClient;
using Octopus.Core.Extensions;
using Octopus.Core.Configuration;
using Octopus.Core.Properties;

namespace Octopus.Core.RelationalStorage
{
    public static class SqlConnectionStringProviderExtensionMethods
    {
        public static string GetConnectionStringForRelationalStore(this ISqlConnectionStringProvider connectionStringProvider)
        {
            // The version in the name lets server-side session listings tell which release opened
            // a connection.
            var applicationName = $"Octopus {OctopusApplication.NuGetVersion}";
            const int connectionRetryCount = 3;
            return connectionStringProvider.GetConnectionString(applicationName, connectionRetryCount);
        }
    }

    public class SqlConnectionStringProvider : ISqlConnectionStringProvider
    {
        const string ConnectTimeoutKeyword = "Connect Timeout";
        const string ConnectRetryCountKeyword = "Connect Retry Count";
        const string ConnectRetryIntervalKeyword = "Connect Retry Interval";

        /// <summary>
        /// Connections added per logical processor when the pool size is scaled.
        /// </summary>
        const int MaxPoolSizeProcFactor = 50;
        /// <summary>
        /// 100 is also SqlClient's own default Max Pool Size, so a raw string without that keyword
        /// reaches the scaling branch.
        /// </summary>
        const int DefaultMaxPoolSize = 100;

        readonly string rawConnectionString;

        public SqlConnectionStringProvider(string rawConnectionString) => this.rawConnectionString = rawConnectionString;

        public SqlConnectionStringProvider(ISqlDatabaseConnectionStringConfiguration connectionStringConfiguration) :
            this(connectionStringConfiguration.ExternalDatabaseConnectionString)
        {
        }

        /// <summary>
        /// With the defaults, the application name comes from the raw string and the retry count
        /// passed on is 1.
        /// </summary>
        public string GetConnectionString(string applicationName = null, int connectionRetryCount = 1)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder(rawConnectionString);

            if (applicationName != null)
            {
                connectionStringBuilder.ApplicationName = applicationName;
            }

            // An explicit "Max Pool Size=100" cannot be told apart from an omitted one, so it is
            // scaled as well.
            if (connectionStringBuilder.MaxPoolSize == DefaultMaxPoolSize)
            {
                // Example: 2 processors give 100 + 2 × 50 = 200, while 8 give 500, which is
                // clamped to 300. The result therefore falls between 100 and 300.
                connectionStringBuilder.MaxPoolSize = (DefaultMaxPoolSize + Environment.ProcessorCount * MaxPoolSizeProcFactor).Clamp(DefaultMaxPoolSize, 300);
            }

            // When present, the environment value replaces both the raw-string value and the
            // scaled size.
            var maxPoolSizeFromEnv = GetMaxPoolSizeFromEnvironmentVariable();
            if (maxPoolSizeFromEnv.HasValue)
            {
                connectionStringBuilder.MaxPoolSize = maxPoolSizeFromEnv.Value;
            }

            // Timeout of 300 seconds and retry interval of 10 seconds; SqlClient reads both
            // keywords in seconds.
            connectionStringBuilder.OverrideConnectionStringPropertyValueIfNotSet(ConnectTimeoutKeyword, 300);
            connectionStringBuilder.OverrideConnectionStringPropertyValueIfNotSet(ConnectRetryCountKeyword, connectionRetryCount);
            connectionStringBuilder.OverrideConnectionStringPropertyValueIfNotSet(ConnectRetryIntervalKeyword, 10);

            return SqlAlias.Aliases.Map(connectionStringBuilder.ToString());
        }

        int? GetMaxPoolSizeFromEnvironmentVariable()
        {
            const string maxPoolSizeEnvVarName = "CALVADOR_DB_MAX_CONNECTIONPOOL_SIZE";

            var maxPoolSizeString = Environment.GetEnvironmentVariable(maxPoolSizeEnvVarName);
            // An unset variable gives null, and TryParse returns false for null as well as for
            // non-numeric text, so the pool size is then left as computed above.
            var parsed = int.TryParse(maxPoolSizeString, out var maxPoolSize);

            return parsed ? maxPoolSize : null;
        }
    }
}

/*
 * Reports whether SQL Server Service Broker can be used for the database named in the store's
 * connection string. The check runs once through a Lazy, and every later call returns the cached
 * answer. The answer is true only when the broker flag is set and the server edition is not SQL
 * Azure.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer
{
    public class ServiceBrokerStatusChecker : IServiceBrokerStatusChecker
    {
        const string SqlQuery = "SELECT [is_broker_enabled], SERVERPROPERTY('Edition') FROM sys.databases WHERE [name] = @databaseName";
        const string SqlAzureEdition = "SQL Azure";

        readonly ILogger logger;
        readonly IRawRelationalStore store;
        readonly Lazy<bool> isEnabledCache;

        public ServiceBrokerStatusChecker(ILogger logger, IRawRelationalStore store)
        {
            this.logger = logger;
            this.store = store;
            isEnabledCache = new Lazy<bool>(CheckServiceStatus);
        }

        public bool IsServiceBrokerEnabled()
        {
            return isEnabledCache.Value;
        }

        bool CheckServiceStatus()
        {
            var databaseName = ParseDatabaseName(store.ConnectionString);
            using var transaction = store.BeginTransaction("ServiceBrokerStatusChecker", IsolationLevel.ReadCommitted);
            try
            {
                using var reader = transaction.DbContext.Database.ExecuteReader(
                    SqlQuery,
                    new CommandParameterValues { { "@databaseName", databaseName } });
                // When no row matches the database name, execution falls through to return false.
                if (reader.Read())
                {
                    var isBrokerEnabled = reader.GetBoolean(0);
                    var sqlEngineEdition = reader.GetString(1);

                    // Azure reports false even when its broker flag is set.
                    return isBrokerEnabled && sqlEngineEdition != SqlAzureEdition;
                }
            }
            catch (SqlException e)
            {
                // A SQL failure is logged and treated as disabled. Because the exception is
                // caught, the Lazy caches that false result for the life of the instance.
                logger.Warning(e, "{Message}", e.Message);
            }

            return false;
        }

        static string ParseDatabaseName(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            return builder.InitialCatalog;
        }
    }
}

/*
 * Reports the Max Pool Size that the configured SQL connection string specifies, by parsing it
 * with SqlConnectionStringBuilder. If the string omits the setting, the builder's default is
 * returned.
 */
using Microsoft.Data.SqlClient;
using Octopus.Core.Persistence;

namespace Octopus.Core.RelationalStorage;

public class SqlConnectionMaxPoolSizeProvider : ISqlConnectionMaxPoolSizeProvider
{
    readonly ISqlConnectionStringProvider connectionStringProvider;
    public SqlConnectionMaxPoolSizeProvider(ISqlConnectionStringProvider connectionStringProvider)
    {
        this.connectionStringProvider = connectionStringProvider;
    }
    public int GetMaxPoolSize()
    {
        // The string is fetched on every call, so changes made by the provider are reflected.
        var connectionString = connectionStringProvider.GetConnectionString();
        var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
        return connectionStringBuilder.MaxPoolSize;
    }
}

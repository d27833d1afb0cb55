/*
 * Sets the external database connection string and returns a bool.
 */
namespace Octopus.Core.Configuration
{
    public interface IWritableSqlDatabaseConnectionStringConfiguration : ISqlDatabaseConnectionStringConfiguration
    {
        bool SetExternalDatabaseConnectionString(string connectionString);
    }
}

/*
 * Nullable connection string for an external database.
 */
namespace Octopus.Core.Configuration
{
    public interface ISqlDatabaseConnectionStringConfiguration
    {
        string? ExternalDatabaseConnectionString { get; }
    }
}

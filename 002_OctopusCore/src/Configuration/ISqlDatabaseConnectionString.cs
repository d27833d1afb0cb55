/*
 * Read-only contract exposing the external database connection string as text.
 */
namespace Octopus.Core.Configuration
{
    public interface ISqlDatabaseConnectionString
    {
        string ExternalDatabaseConnectionString { get; }
    }
}

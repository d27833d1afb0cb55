/*
 * Whether a database schema is current or still needs a migration.
 */
namespace CalvaDor.Storage.Migrations
{
    public enum MigrationStatus
    {
        UpToDate = 0,
        MigrationRequired = 1
    }
}

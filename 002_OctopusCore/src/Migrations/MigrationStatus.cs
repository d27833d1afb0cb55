/*
 * Two-state flag that tells whether the stored data needs migrating.
 */
namespace Octopus.Core.Migrations
{
    public enum MigrationStatus
    {
        UpToDate,
        MigrationRequired
    }
}

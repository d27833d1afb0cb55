/*
 * Three progress states for a data migration.
 */
namespace Octopus.Core.Model.DataMigrations;

public enum DataMigrationStatus
{
    NotStarted,
    InProgress,
    Finished
}
